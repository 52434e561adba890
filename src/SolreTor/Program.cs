/*
 * Runs the update for the URL given as the first argument, then reports the outcome over a named
 * pipe. It connects as a client to the pipe, waiting until a server accepts, and then calls
 * Updater.Update with the application-data work folder. On success it writes the line Success to
 * the pipe. On any exception it writes the exception message instead, then closes the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace SolreTor
{
    class Program
    {
        /// <summary>
        /// Ends with a separator because Updater.Update appends Updates by plain string
        /// concatenation.
        /// </summary>
        public static string WorkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Signer.Digital" + Path.DirectorySeparatorChar);
        static async Task Main(string[] args)
        {
            NamedPipeClientStream pipeClientStream = new NamedPipeClientStream("Signer.Digital.Ext.Win.NET.Update");
            try
            {
                Console.WriteLine(args[0]);
                Console.WriteLine("-----------------------------------");
                // Connect with no timeout blocks until the pipe server accepts.
                pipeClientStream.Connect();
                await Updater.Update(WorkPath, args[0]);
                using (StreamWriter sw = new StreamWriter(pipeClientStream))
                {
                    Console.WriteLine("Before Success Write");
                    sw.WriteLine("Success");
                    Console.WriteLine("After Success Write");
                    sw.Flush();
                    Console.WriteLine("After Success Flush");
                }
                Console.WriteLine("Exiting after 10 seconds...");
                // Waits ten seconds before the pipe is closed and the process exits.
                await Task.Delay(10000);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(Updater.LogFileFullPath);
                if (pipeClientStream.IsConnected)
                {
                    Console.WriteLine("Pipe Connected");
                }

                // The pipe's server side receives the exception message instead of Success.
                using (StreamWriter sw = new StreamWriter(pipeClientStream))
                {
                    Console.WriteLine("Before Error Write");
                    sw.WriteLine(ex.Message);
                    Console.WriteLine("After Error Write");
                    sw.Flush();
                }
            }
            pipeClientStream.Close();
            pipeClientStream.Dispose();
        }
    }
}
