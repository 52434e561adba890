/*
 * Replaces UpdateLog.txt in the working directory with the given text on each call.
 */
using System;
using System.IO;

namespace SolreTor
{
    class ErrorLog
    {
        public void ErrorWrite(String strLog)
        {
            File.WriteAllText(Directory.GetCurrentDirectory() + "\\UpdateLog.txt", strLog);
        }
    }
}
