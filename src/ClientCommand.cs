/*
 * Implements the client side of each command-line verb. Most handlers check the argument count,
 * write a request inside a Utility.Socket Begin/End pair on the TcpClient's stream, then read the
 * reply inside a second pair and return it as the process result. A request is an int command code
 * from Type followed by the verb's fields, and the order each handler writes them in is the wire
 * format the receiving side must match. RunApp instead drives child processes and a DevChecker
 * thread, GetLog streams log lines while a LogWorker thread watches standard input, and the
 * package verbs skip the socket entirely.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;

namespace PsmDeviceExe
{
    /// <summary>
    /// Every handler matches the Command delegate and uses args[0] only as the verb name in the
    /// argument-count error message. On a count mismatch it prints that message and returns the
    /// initial status value without touching the socket.
    /// </summary>
    public class ClientCommand
    {
        /// <summary>
        /// Returns the process result code; BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION is the value every
        /// handler starts with and keeps when it never gets a reply.
        /// </summary>
        public delegate int Command(String[] args, TcpClient tcp);

        /// <summary>
        /// Sends only the command code, then waits for reply data before reading a list. The list's
        /// count is printed and returned, and the information text follows when the count is
        /// positive. Any exception is printed, End is called, and -1 is returned.
        /// </summary>
        public static int ListDevices(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            try
            {
                if (args.Length == 1)
                {
                    NetworkStream stream = tcp.GetStream();
                    Utility.Socket.Begin(stream);
                    Utility.Socket.WriteInt((int)Type.ListDevices);
                    Utility.Socket.End();

                    // 応答部分
                    Utility.Socket.WaitReceiveData(stream);
                    // WaitReceiveData comes before Begin here, as in ListApps, GetPsmAppStatus and
                    // the two end-app handlers; the other handlers read their int reply without
                    // this wait.
                    Utility.Socket.Begin(stream);
                    SocketStream.ListData listData = Utility.Socket.ReadList();
                    Utility.Socket.End();
                    // The list's num becomes the return value, so a reply with zero devices
                    // returns 0 and prints nothing after the count.
                    res = listData.num;
                    Console.WriteLine(res);
                    if (res > 0)
                    {
                        Console.WriteLine(listData.informations);
                    }
                }
                else
                {
                    Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                // End is called again because the exception may have been thrown between a Begin
                // and its matching End.
                Utility.Socket.End();
                res = -1;
            }
            return res;
        }

        /// <summary>
        /// The single int reply is printed in decimal and hex and then returned. Exceptions are not
        /// caught here and propagate to the caller.
        /// </summary>
        public static int Install(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            // Expects verb, device GUID and two strings, which go out in that order after the
            // command code.
            if (args.Length == 4)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.Install);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                // The {0:X} format reuses the same argument, so a result of 255 prints as "result
                // = 255, (0xFF)".
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Sends the command code, the GUID from args[1] and the string in args[2], so exactly
        /// three arguments including the verb are required; the int reply is returned.
        /// </summary>
        public static int Uninstall(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 3)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.Uninstall);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Accepts six to eight arguments. The GUID and four strings always go out, then a tail
        /// that depends on the count, and the int reply is returned.
        /// </summary>
        public static int Launch(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 6 || args.Length == 7 || args.Length == 8)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.Launch);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.WriteString(args[4]);
                Utility.Socket.WriteString(args[5]);
                // The int after the fixed fields tells the receiver whether one more string
                // follows. With six arguments the tail is "False" and flag 0; with seven it is
                // args[6] and flag 0; with eight it is args[6], flag 1 and args[7].
                if (args.Length == 6)
                {
                    Utility.Socket.WriteString("False");
                    Utility.Socket.WriteInt(0);
                }
                else if (args.Length == 8)
                {
                    Utility.Socket.WriteString(args[6]);
                    Utility.Socket.WriteInt(1);
                    Utility.Socket.WriteString(args[7]);
                }
                else
                {
                    Utility.Socket.WriteString(args[6]);
                    Utility.Socket.WriteInt(0);
                }
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Sends the GUID and args[2], then flag 1 with args[3] when four arguments are given, or
        /// flag 0 alone with three; the int reply is returned.
        /// </summary>
        public static int LaunchDev(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 3 || args.Length == 4)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.LaunchDev);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                if (args.Length == 4)
                {
                    Utility.Socket.WriteInt(1);
                    Utility.Socket.WriteString(args[3]);
                }
                else
                {
                    Utility.Socket.WriteInt(0);
                }
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Sends only the command code and the GUID in args[1], and returns the int reply.
        /// </summary>
        public static int Kill(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 2)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.Kill);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Same request and response shape as ListDevices, but the request carries the GUID from
        /// args[1] under the ListApplications code. The return value is the list count, or -1 after
        /// a caught exception.
        /// </summary>
        public static int ListApps(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            try
            {
                if (args.Length == 2)
                {
                    NetworkStream stream = tcp.GetStream();
                    Utility.Socket.Begin(stream);
                    Utility.Socket.WriteInt((int)Type.ListApplications);
                    Utility.Socket.WriteGuid(args[1]);
                    Utility.Socket.End();

                    // 応答部分
                    Utility.Socket.WaitReceiveData(stream);
                    Utility.Socket.Begin(stream);
                    SocketStream.ListData listData = Utility.Socket.ReadList();
                    Utility.Socket.End();
                    res = listData.num;
                    Console.WriteLine(res);
                    if (res > 0)
                    {
                        Console.WriteLine(listData.informations);
                    }
                }
                else
                {
                    Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Utility.Socket.End();
                res = -1;
            }
            return res;
        }

        /// <summary>
        /// Sends the GUID and args[2] and returns the single int reply; no other reply data is
        /// read.
        /// </summary>
        public static int GetDeviceSeed(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 3)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.GetDeviceSeed);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Wire layout is the same as GetDeviceSeed apart from the command code: the GUID, then one
        /// string.
        /// </summary>
        public static int SetAppExeKey(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 3)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.SetAppExeKey);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Needs five arguments: the GUID and the three strings in args[2] to args[4], sent in that
        /// order; returns the int reply.
        /// </summary>
        public static int ExistAppExeKey(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 5)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.ExistAppExeKey);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.WriteString(args[4]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Pairs the LogWorker that watches standard input with the thread running it. It is kept
        /// in the static logInfo so GetLog's polling loop can read the worker's exit flag, and a
        /// later GetLog call replaces both.
        /// </summary>
        private struct LogInfo
        {
            public LogWorker worker;
            public Thread thread;
        }
        private static LogInfo logInfo;

        /// <summary>
        /// Sends the GUID and either flag 1 with the filter string from args[2] or flag 0 alone. It
        /// then prints each string the receiver sends until the LogWorker reports that
        /// "get_log_end" or end of input was read. res is never reassigned, so the initial status
        /// value is always returned.
        /// </summary>
        public static int GetLog(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 2 || args.Length == 3)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.GetLog);
                Utility.Socket.WriteGuid(args[1]);
                if (args.Length == 3)
                {
                    Utility.Socket.WriteInt(1);
                    Utility.Socket.WriteString(args[2]);
                }
                else
                {
                    Utility.Socket.WriteInt(0);
                }
                Utility.Socket.End();

                // 応答部分
                stream.ReadTimeout = 10;
                // With 10 ms timeouts, a stream read that stalls throws IOException, which the
                // catch below swallows so the loop goes back to checking the worker's flag.
                stream.WriteTimeout = 10;
                logInfo.worker = new LogWorker();
                logInfo.thread = new Thread(logInfo.worker.DoWork);

                // The worker must be running before the loop starts, because the loop's only exits
                // depend on its flag.
                logInfo.thread.Start();
                while (true)
                {
                    try
                    {
                        // While no data is pending, the flag is checked every 1 ms. If the worker
                        // has finished, the method returns at once and the closing int 0 below is
                        // not sent.
                        while (!stream.DataAvailable)
                        {
                            if (logInfo.worker.getLogExit())
                            {
                                return res;
                            }
                            System.Threading.Thread.Sleep(1);
                        }
                        // Each log message is read as one string inside its own Begin/End pair and
                        // printed as a line.
                        Utility.Socket.Begin(stream);
                        String str = Utility.Socket.ReadString();
                        Console.WriteLine(str);
                        Utility.Socket.End();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    // Checked again after each message, so an exit request that arrives while data
                    // keeps flowing still ends the loop, this time through break.
                    if (logInfo.worker.getLogExit())
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(1);
                }
                // Reached only through the break above; a final int 0 is written to the receiver
                // before returning.
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt(0);
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Sends only the GUID after the command code and returns the int reply.
        /// </summary>
        public static int ClearLog(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 2)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.ClearLog);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// The reply holds a string followed by an int, read in that order within one Begin/End
        /// pair. The string is printed first and the int is returned.
        /// </summary>
        public static int GetErrStr(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 2)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.GetErrStr);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                String error_str = Utility.Socket.ReadString();
                Console.WriteLine(error_str);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Unlike the device verbs, this sends no GUID: the only field is the path string in
        /// args[1]. Returns the int reply.
        /// </summary>
        public static int SetAdbExe(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 2)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.SetAdbExePath);
                Utility.Socket.WriteString(args[1]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Sends the GUID and returns the int reply; nothing else comes back.
        /// </summary>
        public static int Version(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 2)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.Version);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Sends the GUID, the device port parsed from args[2] as an int, and the string in
        /// args[3].
        /// </summary>
        public static int DebugFwd(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 4)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.DebugFwd);
                Utility.Socket.WriteGuid(args[1]);
                int device_port = -1;
                // A non-numeric port only prints a warning and the request is still sent. TryParse
                // sets its out value to 0 on failure, so 0 goes out rather than -1.
                if (!Int32.TryParse(args[2], out device_port))
                {
                    Console.WriteLine(String.Format("2nd argument must be a number : {0}", args[2]));
                }
                Utility.Socket.WriteInt(device_port);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Holds the DevChecker that polls the device list and the thread running it. Kept static
        /// so that RunApp's read loop and the later Join can reach both.
        /// </summary>
        private struct DevInfo
        {
            public DevChecker checker;
            public Thread thread;
        }
        private static DevInfo devInfo;

        /// <summary>
        /// Works entirely through child processes, not the socket. It polls the device list until
        /// the GUID in args[1] is listed as on, checks the version for a Vita, and launches app
        /// args[2] with a fresh end marker. It then echoes the log child's output while a
        /// DevChecker watches for the device or app going away. tcp is unused and the initial
        /// status value is returned on every path.
        /// </summary>
        public static int RunApp(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 3)
            {
                // Parsed before the polling loop and outside its try, so a malformed GUID throws
                // out of RunApp.
                Guid guid = new Guid(args[1]);
                String app_id = args[2];
                Guid devGuid = new Guid();
                bool isVitaMode = false;

                // キー入力待ち中に誰かがsadbを立てる可能性があるので
                // 時間方向にポーリング
                bool loop = true;
                // Repeats every 100 ms until a matching row is found; if the device never shows up
                // as on, this loop does not end.
                while (loop)
                {
                    Process proc = null;
                    try
                    {
                        // デバイスリストを取得
                        proc = Utility.CmdStart(Utility.CommandType.PsmDevice, "-list_devices", true, false);
                        // The first output line is the row count, and each following line is
                        // tab-separated as GUID, device type, on/off state and device ID. A count
                        // of 2, for example, leads to two more ReadLine calls.
                        string line = proc.StandardOutput.ReadLine();
                        if (!String.IsNullOrEmpty(line))
                        {
                            // デバイスリストの中にあったら抜ける
                            int num = Int32.Parse(line);
                            for (int i = 0; i < num; i++)
                            {
                                string[] splitedLine = proc.StandardOutput.ReadLine().Split('\t');
                                // Only rows whose state is "on" are considered, and the GUID is
                                // parsed only for those rows.
                                if (splitedLine[2] == "on")
                                {
                                    Guid splitedGuid = new Guid(splitedLine[0]);
                                    if (splitedGuid == guid)
                                    {
                                        // A Vita match sets Vita mode but does not break, so the
                                        // remaining rows are still read. An Android match breaks
                                        // out of the for loop. Any other device type leaves loop
                                        // true, and polling continues.
                                        if (splitedLine[1] == "Vita")
                                        {
                                            isVitaMode = true; // Vitaモードを有効
                                            devGuid = splitedGuid;
                                            Console.WriteLine(String.Format(">>> Connect device...\nGuid: {0}\nDeviceType: {1}\nDeviceID: {2}", devGuid, splitedLine[1], splitedLine[3]));
                                            loop = false; //ループを抜ける
                                        }
                                        else if(splitedLine[1] == "Android")
                                        {
                                            devGuid = splitedGuid;
                                            Console.WriteLine(String.Format(">>> Connect device...\nGuid: {0}\nDeviceType: {1}\nDeviceID: {2}", devGuid, splitedLine[1], splitedLine[3]));
                                            loop = false; //ループを抜ける
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        Utility.CmdEnd(proc);
                    }
                    catch (Exception ex)
                    {
                        // Any failure, such as a row with too few fields or an unparsable count,
                        // is printed, and the poll is retried after the sleep.
                        Console.WriteLine(ex.ToString());
                        Utility.CmdEnd(proc);
                    }
                    System.Threading.Thread.Sleep(100);
                }

                // Androidのpsm_deviceを見つけると処理に移る
                if (devGuid != default(Guid))
                {
                    // Vitaなら、アプリが起動できるバージョンであることをチェック
                    bool isLaunchable = false;
                    // A Vita must pass a -version child run with exit code 0. An Android device
                    // skips the check and is always treated as launchable.
                    if (isVitaMode)
                    {
                        Process proc = Utility.CmdStart(Utility.CommandType.PsmDevice, String.Format("-version {0}", devGuid), true, false);
                        Console.WriteLine(String.Format(">>> Version check...\n{0} ({1})", proc.ExitCode == 0 ? "OK." : "NG.", proc.ExitCode));
                        isLaunchable = (proc.ExitCode == 0);
                        Utility.CmdEnd(proc);
                    }
                    else
                    {
                        isLaunchable = true;
                    }

                    // 起動できるバージョンなら起動し、ログを読む
                    if (isLaunchable)
                    {
                        // デバイスにアプリをインストールして、起動
                        // ここではインストールは済んでいるものとする

                        // USB抜き対策で、アプリが終了した時をソフトウェア側が検知する仕組みを追加
                        // "END_OF_MESSAGE=<GUID>" というログが出力されたらアプリ終了とみなし、
                        // ホストからコマンドを発行して、アプリを終了させる

                        string EOM = String.Format("[{0}]:END_OF_MESSAGE={1}", devGuid, Guid.NewGuid());
                        // The marker has the form "[<device GUID>]:END_OF_MESSAGE=<new GUID>". The
                        // fresh GUID makes each run's marker distinct, so a marker left in the log
                        // by an earlier run does not match. It is passed to -launch_dev and later
                        // searched for in every log line.
                        Process launchApp = Utility.CmdStart(Utility.CommandType.PsmDevice, String.Format("-launch_dev {0} {1} {2}", devGuid, app_id, EOM), true, false);
                        Console.WriteLine(String.Format(">>> Launch...\nGuid: {0}\nAppID: {1}\nResult: {2}", devGuid, app_id, launchApp.ExitCode));

                        // The log is read only when the launch child reports exit code 0;
                        // otherwise the launch process is ended and RunApp returns.
                        if (launchApp.ExitCode == 0)
                        {
                            // The filter is wrapped in literal double quotes so it reaches the
                            // -get_log child as one argument.
                            string filter = "\"-v time PSM:V *:S\"";
                            Process printLog = Utility.CmdStart(Utility.CommandType.PsmDevice, String.Format("-get_log {0} {1}", devGuid, filter), false, false);

                            // ログが見つからなくなるまで読む
                            devInfo.checker = new DevChecker(devGuid, printLog);
                            // DevChecker receives the log process so that, once told to finish, it
                            // can write "get_log_end" to that process's standard input.
                            devInfo.thread = new Thread(devInfo.checker.DoWork);
                            devInfo.thread.Start();

                            Console.WriteLine(">>> Start Device Monitoring Mode");
                            Console.Write("\n");
                            while (true)
                            {
                                // ReadLine returns null when the log child's output closes, which
                                // ends the loop. Blank or whitespace-only lines are skipped after
                                // a 1 ms pause.
                                string line = printLog.StandardOutput.ReadLine();
                                if (line == null)
                                {
                                    break;
                                }
                                if (line.Trim() == "")
                                {
                                    System.Threading.Thread.Sleep(1);
                                    continue;
                                }
                                if (!String.IsNullOrEmpty(line))
                                {
                                    // Vita終了検知
                                    if (0 <= line.IndexOf(EOM))
                                    {
                                        // On the marker line, the marker text is replaced with a
                                        // visible end-of-log banner before printing.
                                        string str = line.Replace(EOM, "---------------- END OF LOG ----------------");
                                        Console.WriteLine(str);

                                        // 手順2. アプリ終了
                                        string completedEOM = "~$CompletedPsmApp";
                                        // Answers the app-end handshake through a
                                        // -response_end_psmapp child with reason 1 and
                                        // "~$CompletedPsmApp". Setting checker.Exit next is what
                                        // lets DevChecker's second phase stop the log process.
                                        Process responseEndPsmApp = Utility.CmdStart(Utility.CommandType.PsmDevice, String.Format("-response_end_psmapp {0} {1} {2}", devGuid, 1, completedEOM), true, false);
                                        Utility.CmdEnd(responseEndPsmApp);

                                        // Vitaの完全な消失を検知スレッドを終了
                                        devInfo.checker.Exit = true;
                                    }
                                    else
                                    {
                                        Console.WriteLine(line);
                                    }
                                    System.Threading.Thread.Sleep(1);
                                }
                                // Ends the read loop once the checker has seen the device go off
                                // or the app stop, even when no marker was read.
                                if (devInfo.checker.getDevExit())
                                {
                                    break;
                                }
                            }
                            // The following Join waits for DevChecker.DoWork, which finishes only
                            // after its Exit property is set; within this method that happens only
                            // when the marker line is read.
                            Console.Write("\n");

                            // デバイス検知スレッドが終了するまで待つ
                            devInfo.thread.Join();
                            Console.WriteLine(">>> End Device Monitoring Mode");
                            Utility.CmdEnd(printLog);
                        }
                        // The launch process is ended last, after monitoring, whether or not
                        // logging ran.
                        Utility.CmdEnd(launchApp);
                    }
                }
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Waits for and reads one int reply, printing "not running" for 0, "running" for 1 and an
        /// unknown-device message otherwise. Those two words are the same strings
        /// DevChecker.GetPsmAppStatus maps back to 0 and 1 from a child's output.
        /// </summary>
        public static int GetPsmAppStatus(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            try
            {
                if (args.Length == 2)
                {
                    NetworkStream stream = tcp.GetStream();
                    Utility.Socket.Begin(stream);
                    Utility.Socket.WriteInt((int)Type.GetPsmAppStatus);
                    Utility.Socket.WriteGuid(args[1]);
                    Utility.Socket.End();

                    // 応答部分
                    Utility.Socket.WaitReceiveData(stream);
                    Utility.Socket.Begin(stream);
                    res = Utility.Socket.ReadInt();
                    Utility.Socket.End();
                    switch (res)
                    {
                        case 0:
                            Console.WriteLine("not running");
                            break;
                        case 1:
                            Console.WriteLine("running");
                            break;
                        default:
                            Console.WriteLine("unknown ( device is not android ? )");
                            break;
                    }
                }
                else
                {
                    Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Utility.Socket.End();
                // A caught exception returns this fixed code instead of the -1 that the list
                // handlers use.
                res = -2136224273;
            }
            return res;
        }

        /// <summary>
        /// Sends the GUID and the string in args[2], waits for reply data, then reads and returns
        /// one int.
        /// </summary>
        public static int RequestEndPsmApp(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 3)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.RequestEndPsmApp);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.WaitReceiveData(stream);
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Sends the GUID, the reason parsed from args[2] as an int, and the string in args[3].
        /// RunApp's -response_end_psmapp child command has the same shape: GUID, reason 1, then a
        /// string.
        /// </summary>
        public static int ResponseEndPsmApp(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 4)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.ResponseEndPsmApp);
                Utility.Socket.WriteGuid(args[1]);
                int reason = 0 ;
                // As in DebugFwd, a non-numeric reason only prints a warning, and TryParse leaves
                // 0 to be sent.
                if (!Int32.TryParse(args[2], out reason))
                {
                    Console.WriteLine(String.Format("2nd argument must be a number : {0}", args[2]));
                }
                Utility.Socket.WriteInt(reason);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.WaitReceiveData(stream);
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        /// <summary>
        /// Sends only the command code, with no GUID, and returns the int reply.
        /// </summary>
        public static int KillService(String[] args, TcpClient tcp)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            if (args.Length == 1)
            {
                NetworkStream stream = tcp.GetStream();
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)Type.KillService);
                Utility.Socket.End();

                // 応答部分
                Utility.Socket.Begin(stream);
                res = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result = {0}, (0x{0:X})", res));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return res;
        }

        // start コマンドはサーバーを立てるので特別
        public static int StartService(String[] args, TcpClient tcp)
        {
            // The tcp argument is ignored; with no extra arguments, the result of
            // PsmDeviceClient.FindSpawnServer is returned as is.
            if (args.Length == 1)
            {
                return PsmDeviceClient.FindSpawnServer();
            }
            Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            return (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
        }

        /// <summary>
        /// Calls the package binding directly with args[1] and args[2] and returns its result; tcp
        /// is not used.
        /// </summary>
        public static int CreatePackage(String[] args, TcpClient tcp)
        {
            if (args.Length == 3)
            {
                return PsmDeviceDll.PsmDeviceFuncBinding.CreatePackage(args[1], args[2]);
            }
            Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            return (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
        }

        /// <summary>
        /// Like CreatePackage: the two paths go straight to the binding, and its result is the
        /// return value.
        /// </summary>
        public static int ExtractPackage(String[] args, TcpClient tcp)
        {
            if (args.Length == 3)
            {
                return PsmDeviceDll.PsmDeviceFuncBinding.ExtractPackage(args[1], args[2]);
            }
            Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            return (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
        }

        /// <summary>
        /// Passes args[1] to args[3] to PickFileFromPackage and returns its result; tcp is not
        /// used.
        /// </summary>
        public static int PickFile(String[] args, TcpClient tcp)
        {
            if (args.Length == 4)
            {
                return PsmDeviceDll.PsmDeviceFuncBinding.PickFileFromPackage(args[1], args[2], args[3]);
            }
            Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            return (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
        }
    }
}
