/*
 * Each test gets its own work folder holding a client copy and a package store, with UpdateServer
 * serving that store on a free loopback port. A test fills the store with AddPackage, lays out the
 * client with LayOut, then runs the updater with mono. It then checks the client's files,
 * Logs/UpdaterLog.txt and the updater's printed output. Dispose closes the server and deletes the
 * whole work folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PrinoNor.Updater.Stubs;
using Xunit;

namespace PrinoNor.Updater.Tests
{
    // Each test runs the built updater under Mono in a fresh folder, against the stand-in update server.
    // All in one class, so that no two updater runs overlap: the updater kills processes by name.
    public class UpdaterTests : IDisposable
    {
        // The process and file names that Program.Main stops and starts.
        const string ClientProcess = "Jarvee", BrowserProcess = "Browser", ControlCenterProcess = "ControlCenter";

        static readonly DirectoryInfo OutputFolder = new DirectoryInfo(AppContext.BaseDirectory);
        static readonly string Configuration = OutputFolder.Parent!.Name;
        /// <summary>
        /// BaseDirectory is, for example, tests/PrinoNor.Updater.Tests/bin/Debug/&lt;framework&gt;,
        /// so one parent up gives Configuration "Debug", and five parents up (Debug, bin,
        /// PrinoNor.Updater.Tests, tests) give the repository root.
        /// </summary>
        static readonly string RepoRoot = OutputFolder.Parent.Parent!.Parent!.Parent!.Parent!.FullName;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own GUID-named work
        /// folder and its own server.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
        readonly string folder, packages;
        readonly string url;
        readonly HttpListener server;

        public UpdaterTests()
        {
            folder = Directory.CreateDirectory(Path.Combine(work, "client")).FullName;
            packages = Directory.CreateDirectory(Path.Combine(work, "packages")).FullName;
            int port = FreePort();
            url = "http://127.0.0.1:" + port;
            server = UpdateServer.Start(port, packages);
        }

        public void Dispose()
        {
            // Closing the listener makes the server loop's pending GetContext throw, and that ends
            // the loop.
            server.Close();
            Directory.Delete(work, true);
        }

        static int FreePort()
        {
            // Binding port 0 lets the system pick an unused loopback port, which is read back and
            // released. It is also used to get a port that nothing listens on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Lays out the client's folder: the updater's build output, the client stand-in and a config whose BlobUrl is blobUrl.
        string LayOut(string target, string blobUrl)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(Path.Combine(RepoRoot, "src", "bin", Configuration, "net48")))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            File.Copy(Path.Combine(RepoRoot, "stubs", "Client", "bin", Configuration, "net48", ClientProcess + ".exe"), Path.Combine(target, ClientProcess + ".exe"));
            string config = Path.Combine(target, "PrinoNor.Updater.exe.config");
            // The built config holds a placeholder package-store address, and swapping in blobUrl
            // points the updater at this test's server or at a dead port.
            File.WriteAllText(config, File.ReadAllText(config).Replace("https://package-store.example", blobUrl));
            return target;
        }

        void AddPackage(string channel, string version, string fileName, string contents)
        {
            // The file lands in packages/<channel>/<version>/, which the server zips as
            // <channel>/<version>.zip. fileName may include a subfolder, as in fr-FR/strings.txt.
            string file = Path.Combine(packages, channel, version, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, contents);
        }

        // Runs the updater as users do, and returns what it printed.
        static string RunUpdater(string target, params string[] args)
        {
            var start = new ProcessStartInfo("mono") { WorkingDirectory = target, RedirectStandardOutput = true };
            start.ArgumentList.Add("PrinoNor.Updater.exe");
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // Asks Mono to map Windows-style paths, such as backslashes and letter case, onto this
            // file system.
            start.Environment["MONO_IOMAP"] = "all";
            using var updater = Process.Start(start)!;
            // The output is read to the end before waiting, so a full pipe cannot stall the
            // updater. The wait then allows 120000 ms, which is two minutes.
            string output = updater.StandardOutput.ReadToEnd();
            Assert.True(updater.WaitForExit(120000), "the updater did not end");
            return output;
        }

        static string Log(string target) => File.ReadAllText(Path.Combine(target, "Logs", "UpdaterLog.txt"));

        static void AssertClientStarted(string target)
        {
            string started = Path.Combine(target, "ClientStarted.txt");
            // The client may write its file after the updater has ended, so this polls 100 times
            // at 100 ms, about ten seconds in all.
            for (int i = 0; i < 100 && !File.Exists(started); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(started), "the client was not started again");
        }

        // A copy of /bin/sleep whose processes go by the given name.
        string NamedCopy(string name)
        {
            // Linux lists a process under its executable's file name, so a copy of sleep named
            // Jarvee shows up as a Jarvee process.
            string copy = Path.Combine(Directory.CreateDirectory(Path.Combine(work, "bin")).FullName, name);
            File.Copy("/bin/sleep", copy, true);
            return copy;
        }

        [Fact]
        public void UpdateCleansTemporaryFilesMovesPackageInAndRestartsClient()
        {
            // The package replaces app.txt and adds fr-FR/strings.txt. user.txt is not in the
            // package and must survive.
            AddPackage("release", "1.0", "app.txt", "new");
            AddPackage("release", "1.0", Path.Combine("fr-FR", "strings.txt"), "fr");
            LayOut(folder, url);
            File.WriteAllText(Path.Combine(folder, "app.txt"), "old");
            File.WriteAllText(Path.Combine(folder, "user.txt"), "kept");
            Directory.CreateDirectory(Path.Combine(folder, "fr-FR"));
            // The leftovers mix letter case (.TMP), the .PendingOverwrite suffix and subfolders.
            // One of those subfolders, tr, exists only to hold a leftover.
            string[] temporary = { "a.tmp", "b.PendingOverwrite", Path.Combine("fr-FR", "c.TMP"), Path.Combine("tr", "d.tmp") };
            foreach (string file in temporary)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
                File.WriteAllText(Path.Combine(folder, file), "");
            }

            // The trailing slash checks that a base URL ending in '/' still reaches the API.
            string output = RunUpdater(folder, url + "/");

            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "app.txt")));
            Assert.Equal("fr", File.ReadAllText(Path.Combine(folder, "fr-FR", "strings.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "user.txt")));
            Assert.All(temporary, file => Assert.False(File.Exists(Path.Combine(folder, file)), file));
            Assert.Empty(Directory.GetDirectories(folder, "_updateFolder_*"));
            AssertClientStarted(folder);
            string log = Log(folder);
            Assert.Contains("Updater called. Full Path:" + folder, log);
            Assert.Contains("update in progress", log);
            // The check ignores case, so no form of the word error may appear in the log.
            Assert.DoesNotContain("error", log, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("update in progress", output);
        }

        [Fact]
        public void StageChannelIsChosenByArgumentOrByClientConfig()
        {
            // The two channels carry different app.txt contents, so that file shows which channel
            // was installed.
            AddPackage("release", "1.0", "app.txt", "release");
            AddPackage("stage", "2.0", "app.txt", "stage");
            string byArgument = LayOut(Path.Combine(work, "by-argument"), url);
            string byConfig = LayOut(Path.Combine(work, "by-config"), url);
            File.WriteAllText(Path.Combine(byConfig, ClientProcess + ".exe.config"),
                "<configuration><appSettings><add key=\"StageEnabled\" value=\"true\" /></appSettings></configuration>");

            // The argument after the URL is the stage flag. The second client passes false, but
            // its own client config turns StageEnabled on, so both clients must end up with stage.
            RunUpdater(byArgument, url, "true");
            RunUpdater(byConfig, url, "false");

            Assert.Equal("stage", File.ReadAllText(Path.Combine(byArgument, "app.txt")));
            Assert.Equal("stage", File.ReadAllText(Path.Combine(byConfig, "app.txt")));
        }

        [Fact]
        public void ClosesRunningClientProcessesBeforeUpdating()
        {
            AddPackage("release", "1.0", "app.txt", "new");
            LayOut(folder, url);
            // Each copy sleeps for 300 seconds, so all three are still running when the updater
            // looks for them.
            Process[] running = new[] { ClientProcess, BrowserProcess, ControlCenterProcess }.Select(name => Process.Start(NamedCopy(name), "300")).ToArray();
            try
            {
                RunUpdater(folder, url);

                Assert.All(running, process => Assert.True(process.WaitForExit(5000), process.StartInfo.FileName));
                string log = Log(folder);
                // The log must show a check that found processes before a check that found none.
                Assert.True(log.IndexOf("Has Running Process :True") < log.IndexOf("Has Running Process :False"), log);
                Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "app.txt")));
                AssertClientStarted(folder);
            }
            finally
            {
                foreach (Process process in running.Where(p => !p.HasExited))
                {
                    process.Kill();
                }
            }
        }

        [Fact]
        public void GivesUpAndRestartsClientWhenItCannotBeClosed()
        {
            AddPackage("release", "1.0", "app.txt", "new");
            LayOut(folder, url);
            // A client process that has ended but is not reaped by its parent stays listed, and no kill ends it.
            using var parent = Process.Start("sh", new[] { "-c", "\"$0\" 0 & exec sleep 120", NamedCopy(ClientProcess) });
            try
            {
                // The pause gives the backgrounded copy time to exit before the updater looks for
                // it.
                Thread.Sleep(500);

                RunUpdater(folder, url);

                Assert.Equal(5, Directory.GetFiles(folder, "failedUpdateFile*").Length);
                Assert.False(File.Exists(Path.Combine(folder, "app.txt")));
                // Splitting on the phrase gives one more piece than there are occurrences, so 7
                // pieces means 6 checks found the client still running. Together with the five
                // failedUpdateFile files, this shows the updater kept trying and then gave up.
                Assert.Equal(6, Log(folder).Split("Has Running Process :True").Length - 1);
                AssertClientStarted(folder);
            }
            finally
            {
                // Killing the parent sleep lets the exited copy be reaped, so it leaves the
                // process list.
                parent.Kill();
                parent.WaitForExit();
            }
        }

        [Fact]
        public void ServerErrorIsLoggedAndClientRestarted()
        {
            AddPackage("release", "1.0", "app.txt", "new");
            // This client's config points at a port where nothing listens, while its argument
            // still points at the server, so the updater meets a refused connection.
            LayOut(folder, "http://127.0.0.1:" + FreePort());
            File.WriteAllText(Path.Combine(folder, "user.txt"), "kept");
            // A folder where the package puts a file: each move of that file fails.
            string blocked = LayOut(Path.Combine(work, "blocked"), url);
            Directory.CreateDirectory(Path.Combine(blocked, "app.txt", "inside"));

            string output = RunUpdater(folder, url);
            RunUpdater(blocked, url);

            string log = Log(folder);
            Assert.Contains("Server error:", log);
            Assert.Contains(Environment.NewLine + "Connection refused" + Environment.NewLine, log);
            Assert.Contains("The application will be restarted in 2 seconds.", output);
            // Nothing was installed and user.txt is untouched, yet the client is still started
            // again.
            Assert.False(File.Exists(Path.Combine(folder, "app.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "user.txt")));
            AssertClientStarted(folder);
            Assert.Contains("Server error:Failed to move the update files into " + blocked, Log(blocked));
            AssertClientStarted(blocked);
        }
    }
}
