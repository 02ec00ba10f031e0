/*
 * Runs as a single-instance updater for a desktop client. It kills the client's running processes
 * in the current session, asks a web API for a package path, downloads the package and flips the
 * low bit of every byte. It then unzips the package into a random temporary folder and moves the
 * files over the application folder. Main sets the process names, executable name, mutex name and
 * base URL first, and KillExternalProcesses and StartFacebookClient read them. Every exit after
 * the mutex check relaunches the client, and progress is logged to Logs/UpdaterLog.txt.
 */
using Ionic.Zip;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrinoNor.Updater
{
    class Program
    {
        const int SW_MINIMIZE = 6;
        const int SW_MAXIMIZE = 3;
        const int SW_RESTORE = 9;
        /// <summary>
        /// Supplies the random numeric suffix for failure-marker file names in
        /// AddFailedUpdateAttempt.
        /// </summary>
        private static readonly Random rnd = new Random();

        /// <summary>
        /// The first time KillExternalProcesses finds main or browser processes, it sleeps once and
        /// clears this flag, so later passes kill without waiting.
        /// </summary>
        private static bool firstTime = true;

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public const string FailedUpdateFileName = "failedUpdateFile";

        /// <summary>
        /// A missing UseLocalProxy setting gives false, while a value other than "true" or "false"
        /// in any case makes bool.Parse throw FormatException.
        /// </summary>
        public static bool UseLocalProxy
        {
            get
            {
                var useProxy = ConfigurationManager.AppSettings["UseLocalProxy"];
                return useProxy != null && bool.Parse(useProxy);
            }
        }

        #region Mutex

        /// <summary>
        /// Kept in a static field so the named mutex stays owned while the update runs. A second
        /// updater started meanwhile finds it already exists and exits.
        /// </summary>
        static Mutex mutexInstance;

        #endregion Mutex

        static string appPath = null;

        #region Properties

        /// <summary>
        /// The entry assembly's folder, computed on first use and cached in appPath.
        /// </summary>
        public static string ApplicationPath
        {
            get
            {
                if (appPath == null)
                {
                    appPath = Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName;
                }

                return appPath;
            }
        }

        /// <summary>
        /// Example: "Logs/a.txt" becomes "&lt;application folder&gt;\Logs\a.txt", because forward
        /// slashes are replaced after combining.
        /// </summary>
        public static string GetFullLocalPath(string localPath)
        {
            return Path.Combine(ApplicationPath, localPath).Replace("/", "\\");
        }

        #endregion Properties

        /// <summary>
        /// Main overwrites these names in its first branch, before any process lookup or launch
        /// reads them.
        /// </summary>
        public static bool isJarveeVersion = false;
        public static string exeName = "PrinoNorNew.exe";
        public static string processName = "PrinoNorNew";
        public static string ebProcessName = "PrinoNorNew.Browser.ExternalEx";
        public static string ccProcessName = "PrinoNorNew.ControlCenter";

        /// <summary>
        /// Writes a marker such as failedUpdateFile4821 (suffix 0 to 99999) into the application
        /// folder. A repeated number overwrites the existing marker, and any error is swallowed so
        /// marking never stops the updater.
        /// </summary>
        private static void AddFailedUpdateAttempt()
        {
            try
            {
                File.WriteAllText(GetFullLocalPath(FailedUpdateFileName + rnd.Next(100000)), "FAILED");
            }
            catch (Exception)
            { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            var mutexName = "PrinoNorNew.Updater.exe";
            string baseUrl = "https://planner-updates.example/";
            string configFile = "PrinoNorNew.exe.config";
            isJarveeVersion = true;
            if (isJarveeVersion)
            {
                mutexName = "Jarvee.Updater.exe";
                exeName = "Jarvee.exe";
                processName = "Jarvee";
                ccProcessName = "ControlCenter";
                ebProcessName = "Browser";
                baseUrl = "https://client-updates.example/";
                configFile = "Jarvee.exe.config";
            }
            else
            {
                ConsoleWindow.ShowConsoleWindow();
            }
            bool mutexCreated;

            // Requests initial ownership of a named system mutex. mutexCreated is false when
            // another updater already holds that name, and this instance then returns without
            // touching any files.
            mutexInstance = new Mutex(true, mutexName, out mutexCreated);

            if (!mutexCreated)
            {
                return;
            }

            try
            {
                string exeFolder = Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName;
                // Relative paths used later (Logs, config files, the "." cleanup, exeName) resolve
                // against this folder.
                Directory.SetCurrentDirectory(exeFolder);

                Log("Updater called. Full Path:" + exeFolder);

                bool hasProcesses = false;
                int counter = 0;

                // Each pass kills the matching processes and waits 3 seconds, repeating while main
                // or browser processes were found. On the sixth or later pass that still finds
                // some (counter > 5), it writes five failure markers, relaunches the client and
                // abandons the update. Control-center processes are killed but never keep the loop
                // going.
                do
                {
                    counter++;
                    hasProcesses = KillExternalProcesses();
                    Log("Has Running Process :" + hasProcesses);
                    Thread.Sleep(3000);

                    if (counter > 5 && hasProcesses)
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            AddFailedUpdateAttempt();
                        }
                        StartFacebookClient();
                        return;
                    }
                } while (hasProcesses);
            }
            catch (Exception exc)
            {
                // The failure is only logged and the update continues.
                Log("Failed to kill process", exc);
            }

            string unzipDirectory = null;
            try
            {
                // Removes the exact supportedRuntime element naming v4.0 from the client config.
                // The match is literal, so a difference in spacing leaves the file unchanged, and
                // a read or write error is logged without stopping the update.
                if (!isJarveeVersion && IsNet45OrNewer())
                {
                    try
                    {
                        string config = File.ReadAllText("PrinoNorNew.exe.config");

                        if (config.Contains("<supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.0\"/>"))
                        {
                            config = config.Replace("<supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.0\"/>", "");
                            File.WriteAllText("PrinoNorNew.exe.config", config);
                            Log("Updated app.config to .net 4.5");
                        }
                    }
                    catch (Exception e)
                    {
                        Log("Update app.config update error :" + e.Message + " " + e.StackTrace);
                    }
                }
                Log("update in progress. Please do not close this window...");

                // args[0] replaces the API base URL and args[1] sets the stage flag. A flag of
                // exactly "false", or no flag, is replaced by the value read from the client
                // config file.
                string stageEnabled = "false";
                if (args.Length > 0)
                {
                    baseUrl = args[0];
                }
                if (args.Length > 1)
                {
                    stageEnabled = args[1];
                }
                if (stageEnabled == "false")
                {
                    stageEnabled = GetStageFromMainConfig(configFile);
                }

                // Clears leftover .tmp and .PendingOverwrite files from the application folder and
                // from a fixed list of culture subfolders. Missing folders are skipped.
                DeleteTemporaryFiles(".");
                DeleteTemporaryFiles("./fr-FR");
                DeleteTemporaryFiles("./ro-RO");
                DeleteTemporaryFiles("./pt-BR");
                DeleteTemporaryFiles("./es");
                DeleteTemporaryFiles("./pl-PL");
                DeleteTemporaryFiles("./pt");
                DeleteTemporaryFiles("./pt-BR");
                DeleteTemporaryFiles("./ro");
                DeleteTemporaryFiles("./tr");

                // Each run gets a fresh extraction folder beside the executable, e.g.
                // _updateFolder_ab12cd34.efg. Its path is kept in unzipDirectory so the catch
                // block can delete it.
                unzipDirectory = "_updateFolder_" + Path.GetRandomFileName();
                unzipDirectory = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, unzipDirectory);
                string finalDir = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
                Directory.CreateDirectory(unzipDirectory);

                // The whole package is held in memory and read as a zip. Its files are moved over
                // the live folder, the temporary folder is deleted and the client is started.
                using (MemoryStream clientPackage = GetClientPackage(baseUrl, stageEnabled))
                {
                    using (var zip = ZipFile.Read(clientPackage))
                    {
                        zip.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;
                        zip.ExtractAll(unzipDirectory);
                    }
                }
                MoveFilesRetry(unzipDirectory, finalDir);
                DeleteFolder(unzipDirectory);

                StartFacebookClient();
            }
            catch (Exception exc)
            {
                Log("Server error:" + exc.Message + " " + exc.StackTrace);
                // Walks the InnerException chain and logs each message, so nested causes appear
                // after the outer message and stack trace.
                Exception innerException = exc;
                while (true)
                {
                    innerException = innerException.InnerException;
                    if (innerException == null)
                    {
                        break;
                    }

                    Log(innerException.Message);
                }

                // unzipDirectory is still null when the failure came before it was assigned.
                // Directory.Exists(null) returns false, so nothing is deleted then.
                DeleteFolder(unzipDirectory);
                Log("The application will be restarted in 2 seconds.");
                Thread.Sleep(2000);

                StartFacebookClient();
            }
        }

        /// <summary>
        /// Returns "true" only when the config text contains key="StageEnabled", whitespace, then
        /// value="true", matched case-sensitively. A missing file, read error or any other value
        /// yields "false".
        /// </summary>
        static string GetStageFromMainConfig(string cfgFileName)
        {
            try
            {
                string text = File.ReadAllText(cfgFileName);
                if (Regex.IsMatch(text, "key=\"StageEnabled\"\\s+value=\"true\""))
                {
                    return "true";
                }
            }
            catch (Exception)
            { }
            return "false";
        }

        public static bool IsNet45OrNewer()
        {
            // Class "ReflectionContext" exists from .NET 4.5 onwards.
            return Type.GetType("System.Reflection.ReflectionContext", false) != null;
        }

        /// <summary>
        /// Recursively deletes the folder if it exists and ignores every error, so cleanup cannot
        /// throw out of Main's catch block.
        /// </summary>
        public static void DeleteFolder(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Retries moving the files
        /// </summary>
        /// <param name="unzipDirectory"></param>
        /// <param name="finalDir"></param>
        public static void MoveFilesRetry(string unzipDirectory, string finalDir, int counter = 0)
        {
            // Each call tries every file still in unzipDirectory, and moved files leave it, so
            // retries see only the earlier failures. After a failure it sleeps 2 seconds and
            // recurses with counter + 1. That gives three attempts (counter 0, 1, 2) before an
            // IOException, which Main's catch turns into cleanup and relaunch.
            string[] files = Directory.GetFiles(unzipDirectory, "*.*", SearchOption.AllDirectories);
            bool hasMoveIssue = false;

            foreach (var filePath in files)
            {
                try
                {
                    // Strips the extraction-folder prefix to get a relative path, e.g.
                    // "C:\App\_updateFolder_x\de\a.dll" becomes "de\a.dll". Missing subfolders are
                    // created, and an existing target is deleted first because File.Move does not
                    // overwrite.
                    var file = filePath.Replace(unzipDirectory, "");
                    file = file.TrimStart('\\').TrimStart('/');

                    var destFile = Path.Combine(finalDir, file);

                    Directory.CreateDirectory(Directory.GetParent(destFile).FullName);
                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }
                    File.Move(filePath, destFile);

                }
                catch (Exception exc)
                {
                    hasMoveIssue = true;
                    Log("MoveFilesRetry 1 " + filePath + "  " + exc.Message);

                }
            }

            if (hasMoveIssue)
            {
                if (counter < 2)
                {
                    Thread.Sleep(2000);
                    MoveFilesRetry(unzipDirectory, finalDir, counter + 1);
                    return;
                }
                throw new IOException("Failed to move the update files into " + finalDir);
            }
        }

        /// <summary>
        /// Appends the line to Logs/UpdaterLog.txt under the current directory and also prints it.
        /// File errors are ignored so logging never interrupts the update.
        /// </summary>
        static void Log(string contents)
        {
            try
            {
                Directory.CreateDirectory("Logs");
                File.AppendAllText("Logs/UpdaterLog.txt", contents + Environment.NewLine);
            }
            catch (Exception)
            { }

            Console.WriteLine(contents);
        }

        /// <summary>
        /// Makes two requests: GetPackageBlobUrl asks the API for a package path, and the package
        /// is then downloaded from blobUrl + "/packages/" + that path. A BlobUrl app setting, when
        /// present, replaces the default host.
        /// </summary>
        static MemoryStream GetClientPackage(string webApiBaseUrl, string stageEnabled)
        {
            string packageUrl = GetPackageBlobUrl(webApiBaseUrl, stageEnabled);

            var blobUrl = "https://package-store.example";
            if (ConfigurationManager.AppSettings["BlobUrl"] != null)
            {
                blobUrl = ConfigurationManager.AppSettings["BlobUrl"];
            }

            WebRequest request = WebRequest.Create(blobUrl + "/packages/" + packageUrl);

            return GetResponseMemoryStream((HttpWebResponse)request.GetResponse(), true);
        }

        /// <summary>
        /// Copies the response in 10 KB chunks into a MemoryStream, closes the response and rewinds
        /// the stream to position 0. For the client package every byte is XORed with 1, e.g. 0x50
        /// becomes 0x51, before it is written.
        /// </summary>
        static MemoryStream GetResponseMemoryStream(HttpWebResponse webResponse, bool isClientPackage = false)
        {
            Stream stream = webResponse.GetResponseStream();
            byte[] buffer = new byte[10240];
            int bytesRead = 0;
            MemoryStream memoryStream = new MemoryStream();
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                if (isClientPackage)
                {
                    for (int i = 0; i < bytesRead; i++)
                    {
                        buffer[i] ^= 1;
                    }
                }

                memoryStream.Write(buffer, 0, bytesRead);
            }
            webResponse.Close();
            memoryStream.Position = 0;
            return memoryStream;
        }

        static string GetPackageBlobUrl(string webApiBaseUrl, string stageEnabled)
        {
            // The hasNet45 value comes from bool.ToString, so it is "True" or "False". The ASCII
            // response body is used as the package path after surrounding double quotes are
            // trimmed.
            WebRequest request = WebRequest.Create(webApiBaseUrl + "/api/UpdaterApi/GetLatestFacebookPlannerClientBlobUrl2?stageEnabled=" + stageEnabled + "&hasNet45=" + IsNet45OrNewer());

            MemoryStream memoryStream = GetResponseMemoryStream((HttpWebResponse)request.GetResponse());
            return Encoding.ASCII.GetString(memoryStream.ToArray()).Trim('"');
        }

        /// <summary>
        /// Keeps only processes in the updater's own session, so other users' sessions are
        /// untouched. If reading a session ID throws, the unfiltered list is returned.
        /// </summary>
        public static Process[] GetSameSessionProcessByName(string processName)
        {
            var processes = Process.GetProcessesByName(processName);

            try
            {
                int currentSessionID = Process.GetCurrentProcess().SessionId;
                processes = processes.Where(x => x.SessionId == currentSessionID).ToArray();
            }
            catch (Exception e)
            {
                Log("GetSameSessionProcessByName", e);
            }
            return processes;
        }

        /// <summary>
        /// Kills every same-session main, browser and control-center process, in that order. It
        /// returns true if any main or browser process was found, even if Kill failed, and Main's
        /// loop uses that result. Before the first kill in a run it sleeps 20 seconds when main
        /// processes exist, or 15 seconds when only browser processes exist.
        /// </summary>
        private static bool KillExternalProcesses()
        {
            bool hasProcesses = false;

            var mainProcesses = GetSameSessionProcessByName(processName);
            if (mainProcesses.Any() && firstTime)
            {
                firstTime = false;
                Thread.Sleep(20000);
            }
            foreach (Process p in mainProcesses)
            {
                hasProcesses = true;
                try
                {

                    p.Kill();
                }
                catch (Exception exc)
                {
                    Log("Failed to kill main", exc);
                }
            }

            var processes = GetSameSessionProcessByName(ebProcessName);
            if (processes.Any() && firstTime)
            {
                firstTime = false;
                Thread.Sleep(15000);
            }
            foreach (Process p in processes)
            {
                hasProcesses = true;
                try
                {
                    p.Kill();
                }
                catch (Exception exc)
                {
                    Log("Failed to kill the Browser", exc);
                }
            }

            foreach (Process p in GetSameSessionProcessByName(ccProcessName))
            {
                try
                {
                    p.Kill();
                }
                catch (Exception exc)
                {
                    Log("Failed to kill ControlCenter", exc);
                }
            }
            return hasProcesses;
        }

        /// <summary>
        /// Checks only top-level files and deletes names ending in .tmp or .PendingOverwrite, in
        /// any case. The first error skips the folder's remaining files and is logged.
        /// </summary>
        private static void DeleteTemporaryFiles(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }

                foreach (string file in Directory.EnumerateFiles(path, "*.*", SearchOption.TopDirectoryOnly).Where(s => s.EndsWith(".tmp", StringComparison.InvariantCultureIgnoreCase) || s.EndsWith(".PendingOverwrite", StringComparison.InvariantCultureIgnoreCase)))
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception exc)
            {
                Log("Error deleting temporary files.", exc);
            }
        }

        private static void Log(string message, Exception exc)
        {
            // Example: "Failed to kill main" becomes the message, a space, the stack trace, "###",
            // then the exception message.
            message += " " + exc.StackTrace + "###" + exc.Message;

            Log(message);
        }

        static void StartFacebookClient()
        {
            try
            {
                // Resets the current directory to the entry assembly's folder so the bare exeName
                // is looked up there. Launch errors are only logged.
                Directory.SetCurrentDirectory(Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName);
                var process = new Process();
                process.StartInfo.FileName = exeName;
                process.Start();
            }
            catch (Exception exc)
            {
                Log("Error launching.", exc);
            }
        }
    }
}
