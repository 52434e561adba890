/*
 * Tests the Updater's download, retry and install steps against a local HttpListener that gives
 * every request the same status and body and counts each request. Each test instance gets its own
 * temp folder with app and config subfolders. Dispose puts back the static Updater settings read
 * at construction and deletes the folder. RunProgram copies SolreTor into app, starts it with
 * dotnet and owns the update pipe before the process starts, so SolreTor can connect and its one
 * line comes back as the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolreTor.Tests
{
    // Updater's settings are static and the host's pipe name is fixed: every test that touches either stays in this class.
    public class UpdaterTests : IDisposable
    {
        readonly string temp = Directory.CreateTempSubdirectory("SolreTor.Tests.").FullName;
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// These fields read the static settings when the instance is built, so Dispose can restore
        /// them after a test changes them.
        /// </summary>
        readonly byte retries = Updater.Retries;
        readonly int retrySleep = Updater.RetrySleep;
        readonly double timeoutSeconds = Updater.TimeoutSeconds;
        readonly string app, config;
        /// <summary>
        /// Incremented on the listener's background task and read only after the awaited Updater
        /// call has returned.
        /// </summary>
        int requests;

        public UpdaterTests()
        {
            Directory.CreateDirectory(app = Path.Combine(temp, "app"));
            Directory.CreateDirectory(config = Path.Combine(temp, "config"));
        }

        public void Dispose()
        {
            Updater.Retries = retries;
            Updater.RetrySleep = retrySleep;
            Updater.TimeoutSeconds = timeoutSeconds;
            Updater.LogFileFullPath = null;
            listener.Close();
            Directory.Delete(temp, true);
        }

        // Answers every request with the given status and body, after the given delay in ms; returns the server's base URL.
        string Serve(int status, byte[] body, int delay = 0)
        {
            // Binding to port 0 makes the system pick a free port; the listener is stopped so
            // HttpListener can take that port in the URL.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
            socket.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    requests++;
                    // The reply is sent after the delay without being awaited, so the loop goes on
                    // accepting requests while the delay runs.
                    _ = Task.Delay(delay).ContinueWith(_ =>
                    {
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(body);
                        context.Response.Close();
                    });
                }
            });
            return url;
        }

        // Starts a copy of SolreTor from another folder, as the host does, and owns the host's pipe; returns the line SolreTor writes on it.
        async Task<string> RunProgram(string url)
        {
            foreach (string file in new[] { "SolreTor.dll", "SolreTor.runtimeconfig.json", "SolreTor.deps.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(app, file));
            }

            // XDG_CONFIG_HOME points at config, and the install test expects SolreTor's log and
            // its Updates folder under config/Signer.Digital.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = config };
            start.ArgumentList.Add(Path.Combine(app, "SolreTor.dll"));
            start.ArgumentList.Add(url);
            start.Environment["XDG_CONFIG_HOME"] = config;
            using NamedPipeServerStream pipe = new NamedPipeServerStream("Signer.Digital.Ext.Win.NET.Update");
            using Process process = Process.Start(start);
            try
            {
                using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // The 60-second token makes the test fail if SolreTor never connects or never
                // writes a line, rather than leaving it waiting forever.
                await pipe.WaitForConnectionAsync(timeout.Token);
                string line = await new StreamReader(pipe).ReadLineAsync(timeout.Token);
                Assert.True(process.WaitForExit(30000));
                return line;
            }
            finally
            {
                // Killing the process in finally means a failed wait or assertion does not leave
                // it running.
                process.Kill();
            }
        }

        [Fact]
        public async Task GatewayTimeoutIsRetriedThenGivesNull()
        {
            Updater.Retries = 3;
            Updater.RetrySleep = 5;
            Updater.LogFileFullPath = Path.Combine(temp, "log.txt");

            // With Retries = 3 and a 504 on every request, three requests are made and the log
            // holds three "Retrying..." lines, so the last attempt logs one too before null is
            // returned.
            Assert.Null(await Updater.DownloadFileWithRetries(Serve(504, new byte[0]) + "update.zip"));

            Assert.Equal(3, requests);
            Assert.Equal(3, Regex.Matches(File.ReadAllText(Updater.LogFileFullPath), @"Retrying\.\.\.").Count);
        }

        [Fact]
        public async Task ClientTimeoutIsRetriedThenGivesNull()
        {
            Updater.Retries = 2;
            Updater.RetrySleep = 5;
            Updater.TimeoutSeconds = 0.5;
            Updater.LogFileFullPath = Path.Combine(temp, "log.txt");

            // A 0.5-second client timeout against a 5000 ms server delay makes every attempt time
            // out, so Retries = 2 gives exactly two requests.
            Assert.Null(await Updater.DownloadFileWithRetries(Serve(200, new byte[100], 5000) + "update.zip"));

            Assert.Equal(2, requests);
        }

        [Fact]
        public async Task OtherErrorStatusIsThrownAtOnce()
        {
            // A 404 is neither retried nor turned into null: one request, then
            // HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => Updater.DownloadFileWithRetries(Serve(404, new byte[0]) + "update.zip"));

            Assert.Equal(1, requests);
        }

        [Fact]
        public async Task FailedUpdateIsReportedOnThePipe()
        {
            // A 99-byte body of zeros is expected to come back on the pipe as a failed download.
            Assert.Equal("Updater: Update Download failed.", await RunProgram(Serve(200, new byte[99]) + "update.zip"));
        }

        [Fact]
        public async Task UpdateIsInstalledBesideSolreTor()
        {
            // The sub folder gives the zip a nested entry, which checks that folders are kept when
            // the update is installed.
            string source = Directory.CreateDirectory(Path.Combine(temp, "source", "sub")).Parent.FullName;
            File.WriteAllText(Path.Combine(source, "Plugin.dll"), new string('n', 100));
            File.WriteAllText(Path.Combine(source, "sub", "config.txt"), "config");
            ZipFile.CreateFromDirectory(source, Path.Combine(temp, "update.zip"));
            // The old Plugin.dll in app lets the test check that a replaced file is kept as
            // Plugin.dll.bak.
            File.WriteAllText(Path.Combine(app, "Plugin.dll"), "old");

            Assert.Equal("Success", await RunProgram(Serve(200, File.ReadAllBytes(Path.Combine(temp, "update.zip"))) + "update.zip"));

            Assert.Equal(new string('n', 100), File.ReadAllText(Path.Combine(app, "Plugin.dll")));
            Assert.Equal("config", File.ReadAllText(Path.Combine(app, "sub", "config.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(app, "Plugin.dll.bak")));
            Assert.False(Directory.Exists(Path.Combine(config, "Signer.Digital", "Updates")));
            string log = File.ReadAllText(Path.Combine(config, "Signer.Digital", "SolreTor.Log.txt"));
            Assert.Contains(Path.Combine(app, "Plugin.dll"), log);
            Assert.Contains(Path.Combine(app, "sub", "config.txt"), log);
        }

        [Fact]
        public async Task LeftoverUpdatesAreDeletedAndAPlainFileIsInstalledAsItIs()
        {
            // A random name keeps files installed into the test's own base directory apart from
            // all other files; finally deletes them.
            string id = Guid.NewGuid().ToString();
            string name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, id);
            Directory.CreateDirectory(Path.Combine(temp, "Updates"));
            File.WriteAllText(Path.Combine(temp, "Updates", id + ".stale"), "stale");
            string url = Serve(200, new byte[100]);
            try
            {
                await Updater.Update(temp + Path.DirectorySeparatorChar, url + id + ".txt");

                Assert.Equal(new byte[100], File.ReadAllBytes(name + ".txt"));
                Assert.False(File.Exists(name + ".stale"));
            }
            finally
            {
                File.Delete(name + ".txt");
                File.Delete(name + ".stale");
            }

            // The same server returns 100 zero bytes as update.zip, which Update is expected to
            // fail to unpack, throwing with the "Updater: Unpack failed: " prefix.
            Exception unpack = await Assert.ThrowsAsync<Exception>(() => Updater.Update(temp + Path.DirectorySeparatorChar, url + "update.zip"));
            Assert.StartsWith("Updater: Unpack failed: ", unpack.Message);
        }
    }
}
