/*
 * In-process tests of version parsing and ordering, scheme file loading, ini overrides and
 * cancelling a download. Parallel runs are off for the whole assembly because these tests change
 * process-wide state: the current directory, static CustomString fields and an ini file beside the
 * test binaries.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CVLauncher.Tests
{
    public class VersionInfoTests
    {
        internal static string Json(int major, int minor, int revision)
        {
            // Doubled braces are literal braces in string.Format. Json(1, 2, 3) gives
            // {"master_version":{"major":1,"minor":2,"revision":3}}.
            return string.Format("{{\"master_version\":{{\"major\":{0},\"minor\":{1},\"revision\":{2}}}}}", major, minor, revision);
        }

        static VersionInfo Parse(int major, int minor, int revision)
        {
            return VersionInfo.CreateFromJson(Json(major, minor, revision));
        }

        [Fact]
        public void ServerJsonIsReadAndOrderedPartByPart()
        {
            Assert.Equal("1.2.3", Parse(1, 2, 3).ToString());
            // Together these pin the launcher's own version at 0.0.4.
            Assert.True(VersionInfo.CreateLocalLauncher().CompareTo(Parse(0, 0, 5)) < 0);
            Assert.True(VersionInfo.CreateLocalLauncher().CompareTo(Parse(0, 0, 4)) == 0);
            // Parts are compared in order, not summed: 0.1.0 beats 0.0.999 and 1.0.0 beats
            // 0.999.999.
            Assert.True(Parse(0, 1, 0).CompareTo(Parse(0, 0, 999)) > 0);
            Assert.True(Parse(1, 0, 0).CompareTo(Parse(0, 999, 999)) > 0);
            // A default VersionInfo sorts below 0.0.1.
            Assert.True(new VersionInfo().CompareTo(Parse(0, 0, 1)) < 0);
        }

        [Fact]
        public void BrokenOrIncompleteJsonIsRejected()
        {
            Assert.Null(VersionInfo.CreateFromJson("<html>not found</html>"));
            // A null master_version still parses, but comparing it throws ArgumentException.
            VersionInfo empty = VersionInfo.CreateFromJson("{\"master_version\":null}");
            Assert.Throws<ArgumentException>(() => empty.CompareTo(Parse(0, 0, 1)));
        }

        [Fact]
        public void LocalFileRoundTripsAndReportsFailures()
        {
            string folder = TestFolder.Create();
            string file = Path.Combine(folder, "latest.json");
            Assert.Null(VersionInfo.CreateFromLocalJson(file));

            // WriteJson returns false on success and true on failure, here a folder that doesn't
            // exist.
            Assert.False(Parse(2, 10, 7).WriteJson(file));
            Assert.Equal(0, VersionInfo.CreateFromLocalJson(file).CompareTo(Parse(2, 10, 7)));

            Assert.True(Parse(1, 0, 0).WriteJson(Path.Combine(folder, "missing", "latest.json")));
        }
    }

    public class ConfigureTests
    {
        [Fact]
        public void SchemeFileBesideTheExeOverridesTheResource()
        {
            string folder = TestFolder.Create();
            string before = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(folder);
                // With no scheme file in the current directory, the scheme name comes from the
                // built-in resource.
                Assert.Equal("caravanstories", new Configure().Nodes.Name);

                File.WriteAllText(Program.SCM_FILE, "<SchemaNode><Name>otherscheme</Name></SchemaNode>");
                Assert.Equal("otherscheme", new Configure().Nodes.Name);
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }
    }

    public class CustomStringTests
    {
        [Fact]
        public void IniBesideTheExeOverridesFieldsOfItsGenericSection()
        {
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CVLauncher.ini");
            string clientUrl = CustomString.ClientURL;
            string appName = CustomString.AppName;
            try
            {
                CustomString.UpdateInit();
                Assert.Equal(clientUrl, CustomString.ClientURL);

                // Only the Generic section counts, with spaces trimmed from section names, keys
                // and values. Key case is ignored, a line without "=" is skipped, and AppName in
                // [other] has no effect.
                File.WriteAllText(ini, "[other]\nAppName=wrong\n\n[ Generic ]\n clienturl = http://127.0.0.1:1/latest.zip \nAppName\n");
                CustomString.UpdateInit();
                Assert.Equal("http://127.0.0.1:1/latest.zip", CustomString.ClientURL);
                Assert.Equal(appName, CustomString.AppName);
            }
            finally
            {
                File.Delete(ini);
                // ClientURL is static, so it is restored for later tests.
                CustomString.ClientURL = clientUrl;
            }
        }
    }

    public class DownloadTests
    {
        [Fact]
        public void DisposingMidwayEndsTheDownloadAsAborted()
        {
            // A server that takes the connection and never answers, so the download is still running.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            Download.ProgressArg ended = null;
            Download download = new Download();
            download.Start(string.Format("http://127.0.0.1:{0}/latest.zip", ((IPEndPoint)silent.LocalEndpoint).Port), delegate(Download d, Download.ProgressArg arg)
            {
                ended = arg;
            });

            // Disposing mid-download must still call back once, with isAbort set.
            download.Dispose();
            EndToEndTests.WaitFor(() => ended != null);
            silent.Stop();
            Assert.True(ended.isAbort, "the download did not end as aborted");
        }
    }

    static class TestFolder
    {
        public static string Create()
        {
            // A GUID in "N" format, 32 hex digits without dashes, gives each call its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "cvl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
