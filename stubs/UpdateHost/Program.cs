// Stand-in for the Signer.Digital.Ext.Win.NET host's update pipe (the host itself is not rebuilt here):
// owns the pipe that SolreTor connects to, prints the one line that SolreTor writes on it, and ends.
using System;
using System.IO;
using System.IO.Pipes;

namespace UpdateHost
{
    class Program
    {
        static void Main()
        {
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("Signer.Digital.Ext.Win.NET.Update"))
            {
                pipe.WaitForConnection();
                using (StreamReader reader = new StreamReader(pipe))
                {
                    Console.WriteLine(reader.ReadLine());
                }
            }
        }
    }
}
