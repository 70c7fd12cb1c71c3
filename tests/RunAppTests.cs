/*
 * Checks that -run_app installs and launches an app, prints a header with the device type, device
 * id, app id and result, follows the app's log, and marks the end of the log when the app is
 * killed. On Vita, monitoring continues until the device goes offline; on Android, it ends once
 * the app stops.
 */
using System.IO;
using Xunit;

namespace PsmDevice.Tests
{
    [Collection("server")]
    public class RunAppTests
    {
        private const string EndOfLog = "---------------- END OF LOG ----------------";
        private readonly Server server;

        public RunAppTests(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// Launches the app, shows a line of its log, lets another shell end it and checks the end
        /// marker and the completion file; returns the still running client.
        /// </summary>
        private Client RunUntilEnded(string guid, string deviceId, string type)
        {
            // The completion file is deleted first, so finding it later proves that this run
            // created it.
            string completed = Path.Combine(server.FsRoot, "~$CompletedPsmApp.tmp");
            File.Delete(completed);
            Server.Run("-install", guid, server.Package, "run_app");
            Client run = new Client("-run_app", guid, "run_app");

            Assert.True(run.WaitFor(">>> Start Device Monitoring Mode"), run.Output);
            Assert.Contains("DeviceType: " + type + "\nDeviceID: " + deviceId, run.Output);
            Assert.Contains("AppID: run_app\nResult: 0", run.Output);
            // A line is appended on each poll, because following the log may start after the
            // header appears.
            Assert.True(Server.WaitUntil(() =>
            {
                server.AppendLog(deviceId, "app output");
                return run.WaitFor("app output", 1);
            }, 30), run.Output);

            // The app is killed from a separate process while -run_app is still running; the end
            // marker must then appear on a line of its own.
            Assert.Contains("result = 0,", Server.Run("-kill", guid).Output);
            Assert.True(run.WaitFor("\n" + EndOfLog + "\n"), run.Output);
            Assert.True(Server.WaitUntil(() => File.Exists(completed), 10));
            return run;
        }

        [Fact]
        public void RunAppOnVitaEndsWhenTheDeviceIsUnplugged()
        {
            Client run = RunUntilEnded(Server.RunVita, "VITA03", "Vita");
            Assert.Contains(">>> Version check...\nOK. (0)", run.Output);
            Assert.DoesNotContain(">>> End Device Monitoring Mode", run.Output);

            // Setting RunVita to "off" rewrites devices.txt so that the device shows as offline;
            // finally sets it back to "on" for later tests.
            server.SetRunVita("off");
            try
            {
                Assert.True(run.WaitFor(">>> End Device Monitoring Mode"), run.Output);
                Assert.True(run.Exited(10));
            }
            finally
            {
                server.SetRunVita("on");
            }
        }

        [Fact]
        public void RunAppOnAndroidEndsWhenTheAppStops()
        {
            Client run = RunUntilEnded(Server.Android, "ANDR01", "Android");

            Assert.True(run.WaitFor(">>> End Device Monitoring Mode"), run.Output);
            Assert.True(run.Exited(10));
        }

        [Fact]
        public void RunAppRejectsABadGuidAndAWrongArgumentCount()
        {
            // A GUID that cannot be parsed produces its parse message, and a single argument after
            // -run_app produces the argument-count error.
            Assert.Contains("Guid should contain 32 digits", Server.Run("-run_app", "not-a-guid", "run_app").Output);
            Assert.Contains("Unexpected number of arguments : -run_app num = 2", Server.Run("-run_app", Server.Vita).Output);
        }
    }
}
