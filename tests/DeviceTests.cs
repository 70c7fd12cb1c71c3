/*
 * Drives the built executable against the shared server fixture and its simulated devices. Each
 * verb is checked by the "result = N," text it prints, by its exit code, or by the files and
 * device logs it leaves. UninstallInSegments skips the executable and writes a raw request to the
 * server in pieces, which tests how the server reads split fields. All tests here share one
 * server, so installed apps and logs carry over from test to test unless a test clears them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PsmDevice.Tests
{
    [Collection("server")]
    public class DeviceTests
    {
        /// <summary>
        /// This is the text printed for the Unknown GUID; -list_apps on an offline device prints
        /// the same code on its own.
        /// </summary>
        private const string NotConnected = "result = -2147418111,";
        private readonly Server server;

        public DeviceTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void ListDevicesShowsEveryDeviceOnAndOff()
        {
            Result r = Server.Run("-list_devices");

            // The exit code and the first line both give the device count of 4, which includes
            // RunVita. Each further line holds the GUID, type, on or off, and the device id,
            // separated by tabs.
            Assert.Equal(4, r.Code);
            string[] lines = r.Output.Split('\n');
            Assert.Equal("4", lines[0]);
            Assert.Contains(Server.Vita + "\tVita\ton\tVITA01", lines);
            Assert.Contains(Server.Android + "\tAndroid\ton\tANDR01", lines);
            Assert.Contains(Server.VitaOff + "\tVita\toff\tVITA02", lines);
        }

        [Fact]
        public void KillServiceStopsTheServerAndTheNextVerbStartsItAgain()
        {
            // The test waits until the process has exited, not merely until the port has closed,
            // because Stopped looks for the process.
            Assert.Contains("result = 0,", Server.Run("-kill_service").Output);
            Assert.True(Server.WaitUntil(Server.Stopped, 10));

            // The server that this client spawns keeps the client's output open.
            Client list = new Client("-list_devices");
            Assert.True(list.WaitFor(Server.Vita + "\tVita\ton\tVITA01"), list.Output);
            Assert.DoesNotContain("Connection refused", list.Output);

            // The test stops the server again and restarts it through the fixture, so that later
            // tests find a server whose output goes to its log file.
            Server.Run("-kill_service");
            Assert.True(Server.WaitUntil(() => !Server.Listening(), 10));
            server.StartService();
            Assert.Equal(4, Server.Run("-list_devices").Code);
        }

        /// <summary>
        /// Uninstalls an app that the Vita never had, with the GUID and the name's length each
        /// sent in two segments.
        /// </summary>
        private static int UninstallInSegments()
        {
            // ToByteArray gives 16 bytes, which are sent as 8 and 8. "never_installed" is 15
            // characters, so its UTF-16 form is 30 bytes, and the 4-byte length 30 is sent as 2
            // and 2.
            byte[] guid = new Guid(Server.Vita).ToByteArray();
            byte[] name = Encoding.Unicode.GetBytes("never_installed");
            byte[] size = BitConverter.GetBytes(name.Length);
            return Server.Request(BitConverter.GetBytes(6), guid.Take(8).ToArray(), guid.Skip(8).ToArray(),
                size.Take(2).ToArray(), size.Skip(2).ToArray(), name);
        }

        [Fact]
        public void FieldsThatArriveInSeveralSegmentsAreReadWhole()
        {
            // Expects the same code that the -uninstall of never_installed prints in
            // GetErrStrTellsTheLastFailure.
            Assert.Equal(-2147418093, UninstallInSegments());
        }

        [Fact]
        public void InstallListAppsAndUninstall()
        {
            Assert.Contains("result = 0,", Server.Run("-install", Server.Vita, server.Package, "installed_app").Output);
            // Each application line gives the app id, a tab, and the package size in bytes.
            Assert.Contains("installed_app\t" + new FileInfo(server.Package).Length, Server.Run("-list_apps", Server.Vita).Output);

            Assert.Contains("result = 0,", Server.Run("-uninstall", Server.Vita, "installed_app").Output);
            Assert.DoesNotContain("installed_app", Server.Run("-list_apps", Server.Vita).Output);
        }

        [Fact]
        public void InstallRefusesAMissingFileABadAppIdAndAnUnknownDevice()
        {
            // Covers three refusals in turn: a package file that does not exist, an app id
            // containing a space, and a GUID that no device has.
            Assert.Contains("result = -2147418093,", Server.Run("-install", Server.Vita, server.Package + ".missing", "app").Output);
            Assert.Contains("result = -2147418109,", Server.Run("-install", Server.Vita, server.Package, "a b").Output);
            Assert.Contains(NotConnected, Server.Run("-install", Server.Unknown, server.Package, "app").Output);
            Assert.Equal("-2147418111\n", Server.Run("-list_apps", Server.VitaOff).Output);
        }

        [Fact]
        public void GetErrStrTellsTheLastFailure()
        {
            // Error text is kept per device: after the failure on Android, -get_errstr for that
            // GUID prints the message and itself returns 0.
            Assert.Contains("result = -2147418093,", Server.Run("-uninstall", Server.Android, "never_installed").Output);

            Result r = Server.Run("-get_errstr", Server.Android);
            Assert.Contains("not installed: never_installed", r.Output);
            Assert.Contains("result = 0,", r.Output);
        }

        [Fact]
        public void LaunchStatusAndKill()
        {
            Server.Run("-install", Server.Vita, server.Package, "launched_app");
            Assert.Contains("not running", Server.Run("-get_psmapp_status", Server.Vita).Output);

            // A second launch while the app runs fails with its own code. After -kill, launching
            // an id that was never installed fails with yet another code.
            Assert.Contains("result = 0,", Server.Run("-launch", Server.Vita, "launched_app", "False", "False", "True").Output);
            Assert.Equal("running\n", Server.Run("-get_psmapp_status", Server.Vita).Output);
            Assert.Contains("result = -2147418097,", Server.Run("-launch", Server.Vita, "launched_app", "False", "False", "True").Output);

            Assert.Contains("result = 0,", Server.Run("-kill", Server.Vita).Output);
            Assert.Equal("not running\n", Server.Run("-get_psmapp_status", Server.Vita).Output);
            Assert.Contains("result = -2147418101,", Server.Run("-launch", Server.Vita, "not_installed", "False", "False", "True").Output);
        }

        [Fact]
        public void LaunchDevThenRequestEndLogsTheLaunchArgument()
        {
            Server.Run("-install", Server.Android, server.Package, "dev_app");

            // MARKER_1 is the launch argument; the device log must show the end message followed
            // by that argument.
            Assert.Contains("result = 0,", Server.Run("-launch_dev", Server.Android, "dev_app", "MARKER_1").Output);
            Assert.Contains("result = 0,", Server.Run("-request_end_psmapp", Server.Android, "bye").Output);

            Assert.Contains("dev_app ended: bye\nMARKER_1\n", server.Log("ANDR01"));
            Assert.Equal("not running\n", Server.Run("-get_psmapp_status", Server.Android).Output);
        }

        [Fact]
        public void ResponseEndPsmAppMakesTheTmpFileOnlyInsideTheRoot()
        {
            // The option names a .tmp file created under FsRoot. "../escaped" gets the same code
            // as the bad app id and leaves no file in Work; a response of 0 is logged instead of
            // creating a file.
            Assert.Contains("result = 0,", Server.Run("-response_end_psmapp", Server.Vita, "1", "answered").Output);
            Assert.True(File.Exists(Path.Combine(server.FsRoot, "answered.tmp")));

            Assert.Contains("result = -2147418109,", Server.Run("-response_end_psmapp", Server.Vita, "1", "../escaped").Output);
            Assert.False(File.Exists(Path.Combine(server.Work, "escaped.tmp")));

            Assert.Contains("result = 0,", Server.Run("-response_end_psmapp", Server.Vita, "0", "kept").Output);
            Assert.Contains("end request answered 0 (kept)", server.Log("VITA01"));
        }

        [Fact]
        public void GetDeviceSeedWritesTheSeedFile()
        {
            string seed = Path.Combine(server.Work, "seed.bin");

            Assert.Contains("result = 0,", Server.Run("-get_device_seed", Server.Vita, seed).Output);
            // The seed file must hold exactly 32 bytes.
            Assert.Equal(32, File.ReadAllBytes(seed).Length);
        }

        [Fact]
        public void SetAppExeKeyThenExistAppExeKey()
        {
            string key = Path.Combine(server.Work, "key.txt");
            // The key file's line carries the same account, title and environment that
            // -exist_appexekey is later given, which turns its result from 0 into 1.
            File.WriteAllText(key, "4242 TITLE00001 np\n");

            Assert.Contains("result = 0,", Server.Run("-exist_appexekey", Server.Vita, "4242", "TITLE00001", "np").Output);
            Assert.Contains("result = 0,", Server.Run("-set_appexekey", Server.Vita, key).Output);
            Assert.Contains("result = 1,", Server.Run("-exist_appexekey", Server.Vita, "4242", "TITLE00001", "np").Output);
        }

        [Fact]
        public void SetAdbExePathNeedsAnExistingFile()
        {
            // The path under build/adb exists, and a made-up path yields an error code.
            Assert.Contains("result = 0,", Server.Run("-set_adbexe_path", Path.Combine(Server.Root, "build", "adb", "adb.exe")).Output);
            Assert.Contains("result = -2147418108,", Server.Run("-set_adbexe_path", "/no/such/adb").Output);
        }

        [Fact]
        public void VersionIsCheckedForConnectedVitaOnly()
        {
            // Only the connected Vita passes; Android and the offline Vita get the same error
            // code.
            Assert.Equal(0, Server.Run("-version", Server.Vita).Code);
            Assert.Contains("result = -2147418096,", Server.Run("-version", Server.Android).Output);
            Assert.Contains("result = -2147418096,", Server.Run("-version", Server.VitaOff).Output);
        }

        [Fact]
        public void GetLogOnVitaStreamsNewLinesUntilGetLogEnd()
        {
            // A line written before -get_log must never appear, because only new lines are
            // streamed. A fresh line is appended on each poll, since streaming may begin after the
            // client starts.
            server.AppendLog("VITA01", "before the log was asked for");
            Client log = new Client("-get_log", Server.Vita);
            Assert.True(Server.WaitUntil(() =>
            {
                server.AppendLog("VITA01", "vita line");
                return log.WaitFor("vita line", 1);
            }, 30), log.Output);

            // Writing get_log_end to the client's input ends the stream, and the client must then
            // exit.
            log.Send("get_log_end");
            Assert.True(log.Exited(10));
            Assert.DoesNotContain("before the log was asked for", log.Output);
            Assert.Contains("result = 0,", Server.Run("-clear_log", Server.Vita).Output);
        }

        [Fact]
        public void GetLogOnAndroidFollowsLogcatWithAFilterAndClearLogEmptiesIt()
        {
            server.AppendLog("ANDR01", "already in the buffer");
            // The filter argument is passed through, and on Android lines already in the buffer
            // are shown as well.
            Client log = new Client("-get_log", Server.Android, "-v time PSM:V *:S");
            Assert.True(log.WaitFor("already in the buffer"), log.Output);
            server.AppendLog("ANDR01", "android line");
            Assert.True(log.WaitFor("android line"), log.Output);

            log.Send("get_log_end");
            Assert.True(log.Exited(10));
            Assert.Contains("result = 0,", Server.Run("-clear_log", Server.Android).Output);
            Assert.Equal("", server.Log("ANDR01"));

            // Moving adb.exe away makes -clear_log fail; finally puts it back so that later tests
            // still find it.
            string adb = Path.Combine(Server.Root, "build", "adb", "adb.exe");
            File.Move(adb, adb + ".off");
            try
            {
                Assert.Contains("result = -2147418096,", Server.Run("-clear_log", Server.Android).Output);
            }
            finally
            {
                File.Move(adb + ".off", adb);
            }
        }

        [Fact]
        public void GetLogWritesOnlyToItsOwnClientWhileAnotherRequestIsRead()
        {
            Server.Run("-clear_log", Server.Android);
            Client log = new Client("-get_log", Server.Android);
            bool streaming = true;
            Task append = Task.Run(() =>
            {
                for (int i = 1; streaming; i++)
                {
                    server.AppendLog("ANDR01", "log line " + i);
                    Thread.Sleep(1);
                }
            });
            Assert.True(log.WaitFor("log line 1\n"), log.Output);

            Assert.Equal(-2147418093, UninstallInSegments());
            streaming = false;
            append.Wait();
            log.Send("get_log_end");
            Assert.True(log.Exited(10));
            string[] lines = log.Output.Split('\n').Where(l => l.Length > 0).ToArray();
            Assert.Equal(Enumerable.Range(1, lines.Length).Select(i => "log line " + i), lines);
            Server.Run("-clear_log", Server.Android);
        }
    }
}
