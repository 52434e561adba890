/*
 * Downloads an update package and installs its files into the application's base directory. Update
 * sets the shared log path and recreates an empty Updates folder under the work path. It fetches
 * the bytes through DownloadFileWithRetries, saves them, and extracts the archive when the name
 * contains .zip. Each resulting file is copied to the same relative path under the base directory.
 * Failures surface as exceptions whose message the caller reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolreTor
{
    public class Updater
    {
        public static async Task Update(string WorkPath, string updateUrl)
        {
            // Set before any WriteLog call so the whole run logs to this file instead of the
            // working-directory fallback.
            LogFileFullPath = Path.Combine(WorkPath, "SolreTor.Log.txt");
            // With a work path ending in a separator, for example ...\Signer.Digital\, this yields
            // ...\Signer.Digital\Updates.
            WorkPath += @"Updates";
            WriteLog("Updater: Updating " + updateUrl + " files.");
            if (Directory.Exists(WorkPath))
            {
                WriteLog("Updater: WARNING: Update directory already exists. Trying to Delete...");
                try
                {
                    // Only IOException is rewrapped with a readable message; other exceptions,
                    // such as access denied, propagate unchanged.
                    Directory.Delete(WorkPath, true);
                }
                catch (IOException)
                {
                    throw new Exception("Updater: Cannot delete open directory '" + WorkPath + "'.");
                }
            }

            Directory.CreateDirectory(WorkPath);
            // Takes the text after the last slash as the file name, so .../pkg/app.zip gives
            // app.zip.
            string updateFile = updateUrl.Substring(updateUrl.LastIndexOf("/") + 1);
            WriteLog("Updater: Downloading '" + updateUrl + "'.");
            byte[] data = await DownloadFileWithRetries(updateUrl);
            // Null means retries ran out; fewer than 100 bytes is also treated as a failed
            // download.
            if ((data == null) || (data.Length < 100))
            {
                throw new Exception("Updater: Update Download failed.");

            }

            Directory.CreateDirectory(new FileInfo(Path.Combine(WorkPath, updateFile)).DirectoryName);
            File.WriteAllBytes(Path.Combine(WorkPath, updateFile), data);

            // Matches .zip anywhere in the name, ignoring case, so APP.ZIP is extracted too.
            if (Regex.IsMatch(updateFile, @"\.zip", RegexOptions.IgnoreCase))
            {
                try
                {
                    string zipFullPath = Path.Combine(WorkPath, updateFile);
                    ZipFile.ExtractToDirectory(zipFullPath, WorkPath, true);
                    File.Delete(zipFullPath);
                }
                catch (Exception ex)
                {
                    throw new Exception("Updater: Unpack failed: " + ex.Message);
                }
            }

            string updaterModule = Process.GetCurrentProcess().MainModule.FileName;
            string updaterExe = updaterModule.Substring(updaterModule.LastIndexOf("\\") + 1);
            DirectoryInfo baseDirInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo dirInfo = new DirectoryInfo(WorkPath);
            foreach (FileInfo fi in dirInfo.GetFiles("*.*", SearchOption.AllDirectories))
            {
                // Strips the Updates prefix, so ...\Updates\lib\a.dll becomes lib\a.dll under the
                // base directory.
                string relativeFileName = fi.FullName.Replace(dirInfo.FullName + Path.DirectorySeparatorChar, "");
                string localFileName = AppDomain.CurrentDomain.BaseDirectory + relativeFileName;
                WriteLog("Updater: Installing file '" + localFileName + "'.");
                Directory.CreateDirectory(new FileInfo(localFileName).DirectoryName);
                // The extension check is case-sensitive. An existing exe or dll is moved to .bak,
                // replacing any older backup, before the new copy overwrites its name.
                if ((fi.Extension == ".exe") || (fi.Extension == ".dll"))
                {
                    string bakFileName = localFileName + ".bak";
                    WriteLog($"Updater: Renaming '{fi.Name}' to '{bakFileName}'.");
                    if (File.Exists(bakFileName))
                    {
                        File.Delete(bakFileName);

                    }

                    if (File.Exists(localFileName))
                    {
                        File.Move(localFileName, bakFileName);
                    }
                }

                fi.CopyTo(localFileName, true);
            }

            WriteLog("Updater: Deleting work directory: " + WorkPath);
            Directory.Delete(WorkPath, true);
        }

        /// <summary>
        /// Returns the response body. It retries only on HTTP 408, HTTP 504 or a client timeout.
        /// Other errors propagate, and null is returned once Retries attempts all time out.
        /// </summary>
        public static async Task<byte[]> DownloadFileWithRetries(string updateUrl)
        {
            using var httpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(TimeoutSeconds)
            };

            int retry = 0;
            while (retry < Retries)
            {
                try
                {
                    return await httpClient.GetByteArrayAsync(updateUrl);

                }
                catch (HttpRequestException rex)
                {
                    // Any other status is rethrown at once without retrying.
                    if ((rex.StatusCode == HttpStatusCode.RequestTimeout) || (rex.StatusCode == HttpStatusCode.GatewayTimeout))
                    {
                        WriteLog("Updater: DownloadFile: " + rex.Message + ".  Retrying...");
                        await Task.Delay(RetrySleep);
                        retry++;

                    }
                    else
                    {
                        throw;
                    }
                }
                catch (TaskCanceledException tex) when (tex.InnerException is TimeoutException)
                {
                    WriteLog("Updater: DownloadFile: " + tex.Message + "  Retrying...");
                    // Worst case with the defaults: 5 × (120 s timeout + 300 s sleep) = 35 minutes
                    // before null is returned.
                    await Task.Delay(RetrySleep);
                    retry++;
                }
            }

            return null;
        }

        public static double TimeoutSeconds = 120;

        public static byte Retries = 5;

        /// <summary>
        /// Milliseconds, so 300000 is five minutes between attempts.
        /// </summary>
        public static int RetrySleep = 300000;

        public static string LogFileFullPath;

        public static void WriteLog(string strLog)
        {
            try
            {
                // Before Update sets a path, logging falls back to UpdateLog.txt in the current
                // directory.
                if (string.IsNullOrEmpty(LogFileFullPath))
                {
                    LogFileFullPath = Path.Combine(Directory.GetCurrentDirectory(), "UpdateLog.txt");
                }

                // Any logging error is swallowed, so a failed write never interrupts the update.
                File.AppendAllText(LogFileFullPath,
                    $"{DateTime.Now:dd/MM/yyyy HH:mm:ss}  {strLog}{Environment.NewLine}");
            }
            catch { } 

        }
    }
}
