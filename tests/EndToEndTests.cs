/*
 * End-to-end tests that run the built launcher exe under mono as separate processes and drive its
 * windows with xdotool. Each test gets a fresh HOME and Mono registry folder. The constructor
 * finds a free loopback port, starts the Python download server on it and waits for its "serving"
 * line on stderr. It then copies the served launcher and ini into a download folder, which plays
 * the copy a user has just downloaded. Tests launch that copy or the installed one and check the
 * files, the registry values.xml files and the client's log. Dispose stops the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CVLauncher.Tests
{
    // Each test starts the built CVLauncher.exe under Mono as the README does, with a HOME and a
    // registry of its own, against the stand-in download server on a free port.
    public class EndToEndTests : IDisposable
    {
        /// <summary>
        /// Project root, found by walking up from the test binaries to the folder that holds
        /// CVLauncher.csproj.
        /// </summary>
        static readonly string Top = FindTop();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own folder.
        /// </summary>
        readonly string home = TestFolder.Create();
        /// <summary>
        /// Folder the server serves from; tests rewrite files here to change what the launcher
        /// downloads.
        /// </summary>
        readonly string served;
        readonly string downloaded;
        /// <summary>
        /// Not readonly because TokenStart installs into a folder with a space in its name.
        /// </summary>
        string installed;
        readonly string registry;
        readonly Process server;
        /// <summary>
        /// Server stderr lines, added on a reader thread, so every access locks the list.
        /// </summary>
        readonly List<string> serverLog = new List<string>();

        public EndToEndTests()
        {
            served = Path.Combine(home, "served");
            downloaded = Path.Combine(home, "download", "CVLauncher.exe");
            installed = Path.Combine(home, ".config", "CaravanStorys");
            registry = Path.Combine(home, "registry");

            // Port 0 lets the system choose a free port. The listener stops at once so the server
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Stderr is redirected so its "serving" and GET lines can be watched.
            server = Start("python3", string.Format("{0}/stubs/server.py {1} {2}", Top, served, port), true);
            server.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                lock (serverLog)
                {
                    serverLog.Add(e.Data);
                }
            };
            server.BeginErrorReadLine();
            // Waits until the server is ready so that launches don't find the port closed.
            WaitFor(() => ServerSaid("serving"));

            Directory.CreateDirectory(Path.GetDirectoryName(downloaded));
            // This copy lies outside the install folder, like a freshly downloaded launcher.
            File.Copy(Path.Combine(served, "CVLauncher.exe"), downloaded);
            File.Copy(Path.Combine(served, "CVLauncher.ini"), Path.Combine(home, "download", "CVLauncher.ini"));
        }

        public void Dispose()
        {
            // Mistakes_ kills the server itself, so it may have exited already.
            if (!server.HasExited)
            {
                server.Kill();
            }
            server.WaitForExit();
        }

        [Fact]
        public void Install_FirstStartInstallsTheClientAndRegistersTheScheme()
        {
            Install();

            Assert.True(File.Exists(Path.Combine(installed, "Caravan.exe")));
            Assert.True(File.Exists(Path.Combine(installed, "CVLauncher.exe")));
            Assert.Equal("1.0.0", VersionInfo.CreateFromLocalJson(Path.Combine(installed, "latest.json")).ToString());
            // Registry values are stored as XML, so quotes show as &quot;. The command quotes both
            // the exe path and %1.
            Assert.Contains(string.Format("&quot;{0}/CVLauncher.exe&quot; &quot;%1&quot;", installed), SchemeCommand());
            string uninstall = File.ReadAllText(Path.Combine(UninstallKey(), "values.xml"));
            Assert.Contains(string.Format("&quot;{0}/CVLauncher.exe&quot; -unreg", installed), uninstall);
            Assert.Contains("CaravanStorys", uninstall);
        }

        [Fact]
        public void InstalledStart_GoesToThePortalWithoutInstalling()
        {
            Install();

            // No key is pressed here, so the launcher must end on its own within Finish's 30
            // seconds.
            Finish(Launch(Path.Combine(installed, "CVLauncher.exe"), ""));
        }

        [Fact]
        public void TokenStart_StartsTheClientWithTheDecodedToken()
        {
            // A folder with a space, as the default one has on Windows when the user name has one.
            installed = Path.Combine(home, "My Games", "CaravanStorys");
            Install(installed);

            // The token is percent-encoded: a%20b%22c decodes to a b"c, which must reach the
            // client as one argument with its space and quote intact.
            Finish(Launch(Path.Combine(installed, "CVLauncher.exe"), "caravanstories:a%20b%22c"));

            Assert.Equal(new[] { "--link_login_token", "a b\"c" }, ClientLog());
        }

        [Fact]
        public void LauncherUpdate_ReplacesTheExeAndRestartsWithTheSameToken()
        {
            Install();
            // Serving 0.0.5, newer than the launcher's own 0.0.4 (see VersionInfoTests), triggers
            // a self-update.
            WriteVersion("launcher_version.json", 0, 0, 5);

            Launch(Path.Combine(installed, "CVLauncher.exe"), "caravanstories:token");
            // Once the new exe has been fetched, the served version drops back to 0.0.4 so the
            // restarted launcher doesn't update again.
            WaitFor(() => ServerSaid("GET /CVLauncher.exe"));
            WriteVersion("launcher_version.json", 0, 0, 4);

            Assert.Equal(new[] { "--link_login_token", "token" }, ClientLog());
            Assert.True(File.Exists(Path.Combine(installed, "CVLauncher.exe.old")));
        }

        [Fact]
        public void PidArgument_WaitsForThatProcessToEnd()
        {
            // A short sleep process gives the launcher a real pid to wait for.
            using (Process old = Start("/bin/sleep", "2", false))
            {
                // Finish returns only after the launcher ends, so the sleep must have ended first.
                Finish(Launch(downloaded, "-pid " + old.Id + " -unreg"));
                Assert.True(old.HasExited);
            }
        }

        [Fact]
        public void ClientUpdate_ExtractsTheNewClientThenStartsIt()
        {
            Install();
            // A newer served version plus an extra zip entry make the update visible in the
            // install folder.
            WriteVersion("version.json", 1, 0, 1);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(served, "latest.zip"), ZipArchiveMode.Update))
            {
                zip.CreateEntry("data/new.txt");
            }

            Finish(Launch(Path.Combine(installed, "CVLauncher.exe"), "caravanstories:token"));

            Assert.Equal(new[] { "--link_login_token", "token" }, ClientLog());
            Assert.True(File.Exists(Path.Combine(installed, "data", "new.txt")));
            Assert.Equal("1.0.1", VersionInfo.CreateFromLocalJson(Path.Combine(installed, "latest.json")).ToString());
        }

        [Fact]
        public void Uninstall_FromTheInstalledCopyOnly()
        {
            Install();

            // The downloaded copy's -unreg must leave the installed registration in place.
            Finish(Launch(downloaded, "-unreg"));
            Assert.True(Directory.Exists(UninstallKey()));

            Finish(Launch(Path.Combine(installed, "CVLauncher.exe"), "-unreg"));
            Assert.False(Directory.Exists(Path.Combine(registry, "ClassesRoot", "caravanstories")));
            Assert.False(Directory.Exists(UninstallKey()));
            Assert.Contains("rmdir /s /q", File.ReadAllText(Path.Combine(installed, "uninstall.bat")));
        }

        [Fact]
        public void RunningClient_EndsTheLauncherAtOnce()
        {
            // A copy of sleep named Caravan shows up in the process list under that name while it
            // runs.
            string client = Path.Combine(home, "Caravan");
            File.Copy("/bin/sleep", client);
            using (Process running = Start(client, "60", false))
            {
                Finish(Launch(downloaded, ""));
                running.Kill();
            }

            // The launcher ended before writing to the registry at all.
            Assert.False(Directory.Exists(registry));
        }

        [Fact]
        public void Mistakes_EndWithoutInstallingOrStartingAnything()
        {
            // An unknown scheme must end without showing any window.
            Finish(Launch(downloaded, "notascheme:token"));

            // Install is confirmed with Enter, then the broken-file message box is closed with its
            // OK button.
            File.WriteAllText(Path.Combine(served, "latest.zip"), "not a zip");
            Process broken = Launch(downloaded, "");
            Press("CaravanStorys$");
            Press("^OK$");
            Finish(broken);

            // With the server gone, the download fails and the message box is closed with OK.
            server.Kill();
            Process offline = Launch(downloaded, "caravanstories:token");
            Press("^OK$");
            Finish(offline);

            Assert.False(Directory.Exists(Path.Combine(registry, "ClassesRoot", "caravanstories")));
            Assert.False(Directory.Exists(installed));
        }

        /// <summary>
        /// Starts the downloaded copy with no arguments, which shows the install window, and
        /// confirms it with Enter. A given folder is typed into the window first.
        /// </summary>
        void Install(string folder = null)
        {
            Process launcher = Launch(downloaded, "");
            if (folder != null)
            {
                Press("CaravanStorys$", "type '" + folder + "'");
            }
            Press("CaravanStorys$");
            Finish(launcher);
        }

        Process Launch(string exe, string arguments)
        {
            // The exe is quoted so a path with a space stays one argument.
            return Start("mono", "\"" + exe + "\" " + arguments, false);
        }

        Process Start(string program, string arguments, bool redirect)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardError = redirect;
            // HOME puts the user's folders inside the test folder, and MONO_REGISTRY_PATH points
            // Mono's registry at its own folder.
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            // MONO_IOMAP all makes Mono map Windows-style paths, such as case and backslash
            // differences, onto Linux files.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Top, "stubs", "kernel32.so");
            return Process.Start(psi);
        }

        // Points at the first visible window whose name matches and sends it the keys: Enter unless told.
        static void Press(string windowName, string keys = "key Return")
        {
            // --sync waits for the window to appear, and %1 names the first window found. The
            // 30-second WaitForExit turns a missing window into a failed test.
            using (Process xdotool = Process.Start("xdotool", string.Format("search --sync --onlyvisible --name '{0}' mousemove --window %1 5 5 {1}", windowName, keys)))
            {
                Assert.True(xdotool.WaitForExit(30000), "no window " + windowName);
            }
        }

        static void Finish(Process process)
        {
            Assert.True(process.WaitForExit(30000), "the launcher did not end");
        }

        bool ServerSaid(string text)
        {
            lock (serverLog)
            {
                // Null lines are skipped; Data is null when the stream ends.
                return serverLog.Exists(line => line != null && line.Contains(text));
            }
        }

        string[] ClientLog()
        {
            string log = Path.Combine(installed, "client.log");
            // Waits until the log exists and no Caravan process is running, so the log is
            // complete.
            WaitFor(() => File.Exists(log) && Process.GetProcessesByName("Caravan").Length == 0);
            return File.ReadAllLines(log);
        }

        void WriteVersion(string name, int major, int minor, int revision)
        {
            File.WriteAllText(Path.Combine(served, name), VersionInfoTests.Json(major, minor, revision));
        }

        string SchemeCommand()
        {
            return File.ReadAllText(Path.Combine(registry, "ClassesRoot", "caravanstories", "shell", "open", "command", "values.xml"));
        }

        string UninstallKey()
        {
            // Mono registry key folders have lower-case names under the hive folder.
            return Path.Combine(registry, "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "caravanstories");
        }

        internal static void WaitFor(Func<bool> condition)
        {
            // 600 tries 50 ms apart give about 30 seconds. The condition is checked once more
            // after the loop so a timeout fails the test.
            for (int i = 0; i < 600 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition(), "timed out");
        }

        static string FindTop()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "CVLauncher.csproj")))
            {
                // Trimming the slash makes GetDirectoryName step up a level: "/a/b/" would give
                // "/a/b", but "/a/b" gives "/a".
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }
    }
}
