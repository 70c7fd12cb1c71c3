using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Port 8823 is fixed, so only one server runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PsmDevice.Tests
{
    /// <summary>
    /// Runs the built PsmDevice.exe with mono, as a user does, against the stand-ins that the stubs'
    /// build lays beside it; the device stand-in simulates the devices of a temporary folder.
    /// </summary>
    public class Server : IDisposable
    {
        public const string Vita = "11111111-2222-3333-4444-555555555555";
        public const string Android = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee";
        public const string VitaOff = "99999999-8888-7777-6666-555555555555";
        public const string RunVita = "33333333-4444-5555-6666-777777777777";
        public const string Unknown = "12345678-1234-1234-1234-123456789012";

        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "build", "bin");
        public static readonly string Exe = Path.Combine(Bin, "PsmDevice.exe");

        public readonly string Work = Path.Combine(Path.GetTempPath(), "psmdevice-" + Guid.NewGuid().ToString("N"));
        public string Devices { get { return Path.Combine(Work, "devices"); } }
        public string FsRoot { get { return Path.Combine(Work, "fs"); } }
        public string Package { get { return Path.Combine(Work, "app.psdp"); } }

        public Server()
        {
            Directory.CreateDirectory(Path.Combine(Work, "app"));
            Directory.CreateDirectory(FsRoot);
            File.WriteAllText(Path.Combine(Work, "app", "main.txt"), "app");
            Run("-create_package", Package, Path.Combine(Work, "app"));
            SetRunVita("on");
            Environment.SetEnvironmentVariable("PSMDEV_STUB_DIR", Devices);
            Environment.SetEnvironmentVariable("BELRAVEL_FS_ROOT", FsRoot);
            StartService();
        }

        public void Dispose()
        {
            Run("-kill_service");
            WaitUntil(Stopped, 10);
        }

        /// <summary>
        /// RunVita is the device run_app follows until it is unplugged.
        /// </summary>
        public void SetRunVita(string online)
        {
            Directory.CreateDirectory(Devices);
            File.WriteAllText(Path.Combine(Devices, "devices.txt"),
                Vita + " Vita on VITA01\n" + Android + " Android on ANDR01\n" +
                VitaOff + " Vita off VITA02\n" + RunVita + " Vita " + online + " VITA03\n");
        }

        public string Log(string deviceId)
        {
            string path = Path.Combine(Devices, deviceId, "console.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public void AppendLog(string deviceId, string line)
        {
            File.AppendAllText(Path.Combine(Devices, deviceId, "console.log"), line + "\n");
        }

        /// <summary>
        /// -start_service through the launcher named PsmDevice, so that clients find the server by
        /// its process name; the serial stand-in is preloaded for -debug_fwd. The spawned server
        /// writes to a file, not to a pipe of the tests.
        /// </summary>
        public void StartService()
        {
            string command = String.Format("LD_PRELOAD='{0}/libptyioctl.so' '{0}/PsmDevice' '{1}' -start_service >> '{2}/server.log' 2>&1", Bin, Exe, Work);
            Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { UseShellExecute = false }).WaitForExit();
            Assert.True(WaitUntil(Listening, 30), "the server does not listen");
            Assert.True(WaitUntil(() => Run("-version", Vita).Output.Contains("result = 0,"), 30), "the server does not connect the devices");
        }

        /// <summary>
        /// The server has exited, not only stopped listening: until then -start_service finds it.
        /// </summary>
        public static bool Stopped()
        {
            return Process.GetProcessesByName("PsmDevice").Length == 0;
        }

        public static bool Listening()
        {
            try
            {
                using (new TcpClient("localhost", 8823))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a request's bytes as a client does, each part written on its own after a pause so
        /// that the server receives it in several segments; returns the first int of the answer.
        /// </summary>
        public static int Request(params byte[][] parts)
        {
            using (TcpClient tcp = new TcpClient("localhost", 8823) { NoDelay = true })
            {
                NetworkStream ns = tcp.GetStream();
                ns.ReadTimeout = 10000;
                for (int i = 0; i < parts.Length; i++)
                {
                    Thread.Sleep(i == 0 ? 0 : 200);
                    ns.Write(parts[i], 0, parts[i].Length);
                }
                byte[] answer = new byte[4];
                for (int n = 0, r = 1; n < 4 && r > 0; n += r)
                {
                    r = ns.Read(answer, n, 4 - n);
                }
                return BitConverter.ToInt32(answer, 0);
            }
        }

        public static Result Run(params string[] args)
        {
            Process p = Start(args);
            // A server that a client spawned holds the output open; that fails here, it does not hang.
            System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync();
            Assert.True(output.Wait(60000), "no end of output from " + String.Join(" ", args));
            p.WaitForExit();
            return new Result { Code = p.ExitCode, Output = output.Result };
        }

        public static Process Start(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + String.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            return Process.Start(info);
        }

        public static bool WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PsmDevice.csproj")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }

    public class Result
    {
        public int Code;
        public string Output;
    }

    /// <summary>
    /// A client that runs on while the test reads its output and writes to its input.
    /// </summary>
    public class Client
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Client(params string[] args)
        {
            process = Server.Start(args);
            process.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        public bool WaitFor(string text, int seconds = 30)
        {
            return Server.WaitUntil(() => Output.Contains(text), seconds);
        }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
        }

        public bool Exited(int seconds)
        {
            return process.WaitForExit(seconds * 1000);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<Server>
    {
    }
}
