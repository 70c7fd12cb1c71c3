/*
 * Calls ProcessCheck.CheckProcess through reflection on the built executable while a process named
 * PsmDeviceForUnity is running, and clicks one of the dialog's buttons from a second thread.
 * Answering No must return false and leave that process running. Answering Yes must return true
 * and end it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PsmDevice.Tests
{
    public class SelectFormTests
    {
        /// <summary>
        /// ProcessCheck.CheckProcess(true), as Main calls it before a client verb, with a process
        /// named PsmDeviceForUnity running; the choice is clicked on the dialog once it shows.
        /// </summary>
        private static bool CheckProcess(DialogResult choice, out Process other)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // A copy of sleep under this name gives a process with the expected name that lasts 60
            // seconds.
            File.Copy("/bin/sleep", Path.Combine(dir, "PsmDeviceForUnity"));
            other = Process.Start(Path.Combine(dir, "PsmDeviceForUnity"), "60");
            Assert.True(Server.WaitUntil(() => Process.GetProcessesByName("PsmDeviceForUnity").Length > 0, 10));

            Thread clicker = new Thread(() =>
            {
                Form form = null;
                // Polls Application.OpenForms until the dialog shows. Invoke then runs the check
                // and the click on the dialog's own thread, and the button is chosen by its
                // DialogResult.
                Server.WaitUntil(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null, 30);
                form.Invoke((Action)(() =>
                {
                    Assert.Contains("Unity For PSM", form.Controls.Cast<Control>().First(c => c is Label).Text);
                    form.Controls.OfType<Button>().First(b => b.DialogResult == choice).PerformClick();
                }));
            });
            clicker.Start();

            Type check = Assembly.LoadFrom(Server.Exe).GetType("PsmDeviceExe.ProcessCheck");
            bool result = (bool)check.GetMethod("CheckProcess").Invoke(null, new object[] { true });
            // Join waits for the clicker thread after CheckProcess returns, so its check of the
            // label has finished before the result is returned.
            clicker.Join();
            return result;
        }

        [Fact]
        public void NoStopsTheCommandAndYesEndsTheOtherTool()
        {
            Process other;
            Assert.False(CheckProcess(DialogResult.No, out other));
            Assert.False(other.HasExited);
            // After No, the test ends the process itself, so that the Yes run starts a fresh one.
            other.Kill();
            other.WaitForExit();

            Assert.True(CheckProcess(DialogResult.Yes, out other));
            Assert.True(other.WaitForExit(10000));
        }
    }
}
