/*
 * Server mode of the tool, with its per-connection workers. PsmDeviceServer.XMain raises the
 * process priority, listens on localhost at ListenPort and starts a DeviceChecker thread that
 * refreshes the device list every second. It then accepts clients and gives each one its own
 * Worker thread and an increasing id. A Worker reads a four-byte command number, runs the matching
 * ServerCommand handler with the TcpClient and then closes the connection; a KillService command
 * also stops the DeviceChecker loop.
 */
using System;
using System.Net.Sockets;
using System.Net;
using PsmDeviceDll;
using System.IO;
using System.Diagnostics;

namespace PsmDeviceExe
{
    class PsmDeviceServer
    {
        /// <summary>
        /// Shared with the client, which both probes and connects to this port on localhost.
        /// </summary>
        public const int ListenPort = 8823;

        public static int XMain(string[] args)
        {
            TcpListener listener = null;
            try
            {
                Console.WriteLine("Enter Server mode");

                // Runs before the priority change and the listener start, so it has finished
                // before any Worker exists. The High priority set next is what the client's
                // FindServer searches for.
                PsmDeviceFuncBinding.Initialize();

                // Priority High, for not to be killed
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;

                // IP
                String address = "localhost";
                int port = ListenPort;
                // Uses the first address returned for localhost; the client connects by the name
                // localhost.
                IPAddress ip = Dns.Resolve(address).AddressList[0];
            
                // 待機ポートを設定
                listener = new TcpListener(ip, port);
                listener.Start();
                Console.WriteLine("Port {0} のListenを開始しました。", port);


                // A separate thread, so device list updates continue while the accept loop blocks.
                DeviceChecker dc = new DeviceChecker();
                System.Threading.Thread dcThread = new System.Threading.Thread(dc.DoWork);
                dcThread.Start();


                // リスナーで接続待機
                bool hasReceived = true;
                int work_id = 0;
                // hasReceived is never cleared, so the loop ends only through an exception, after
                // which the finally block stops the listener.
                while (hasReceived)
                {
                    TcpClient tcp = listener.AcceptTcpClient();

                    Console.WriteLine(string.Format("クライアント {0} が接続しました。", work_id));

                    // Each connection gets its own foreground thread, and the id appears only in
                    // log lines.
                    Worker worker = new Worker(work_id, tcp,dc);
                    System.Threading.Thread thread = new System.Threading.Thread(worker.DoWork);
                    thread.Start();

                    Console.WriteLine(string.Format("Worker スレッド {0} を開始します。", work_id));

                    work_id++;

                    System.Threading.Thread.Sleep(10);  // 0.01sec
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                if (listener != null)
                    listener.Stop();
            }

            return 0;
        }
   }


    
    public class Worker
    {
        private int threadId;
        private TcpClient  Tcp;
        private DeviceChecker dc;

        public Worker(int id, TcpClient tcp, DeviceChecker dcObject)
        {
            this.threadId = id;
            this.Tcp = tcp;
            this.dc = dcObject;
        }

        /// <summary>
        /// Handles exactly one command per connection. The finally block closes the stream and
        /// client after the handler returns, so each handler must finish all its reads and replies
        /// on Tcp before returning.
        /// </summary>
        public void DoWork()
        {
            //NetworkStreamを取得する
            NetworkStream ns = Tcp.GetStream();

            // Ten bytes are allocated, but only the first four are read back as the command
            // number.
            Byte[] recvBytes = new byte[10];

            //クライアントから送られたデータを受信する
            try
            {

                // The first 4 bytes hold the command number, read in machine byte order by
                // BitConverter; ReadBytes waits for all of them, which may come in more than one
                // segment, or for the client to close the connection.
                Utility.Socket.Begin(ns);
                byte[] received = Utility.Socket.ReadBytes(4);
                Utility.Socket.End();
                received.CopyTo(recvBytes, 0);
                int n = received.Length;

                // When no bytes are received, nothing is dispatched and the connection is closed.
                if (n != 0)
                {

                    int CommandNumber = BitConverter.ToInt32(recvBytes, 0);

                    Console.WriteLine(string.Format("> Work ID.{0} NO.{1}", threadId, CommandNumber));

                    switch (CommandNumber)
                    {
                        case (int)Type.ListDevices:
                            ServerCommand.ListDevices(Tcp);
                            break;

                        case (int)Type.Install:
                            ServerCommand.Install(Tcp);
                            break;

                        case (int)Type.Uninstall:
                            ServerCommand.Uninstall(Tcp);
                            break;

                        case (int)Type.Launch:
                            ServerCommand.Launch(Tcp);
                            break;

                        case (int)Type.LaunchDev:
                            ServerCommand.LaunchDev(Tcp);
                            break;

                        case (int)Type.Kill:
                            ServerCommand.Kill(Tcp);
                            break;

                        case (int)Type.ListApplications:
                            ServerCommand.ListApps(Tcp);
                            break;

                        case (int)Type.GetDeviceSeed:
                            ServerCommand.GetDeviceSeed(Tcp);
                            break;

                        case (int)Type.SetAppExeKey:
                            ServerCommand.SetAppExeKey(Tcp);
                            break;

                        case (int)Type.ExistAppExeKey:
                            ServerCommand.ExistAppExeKey(Tcp);
                            break;

                        case (int)Type.GetPsmAppStatus:
                            ServerCommand.GetPsmAppStatus(Tcp);
                            break;

                        case (int)Type.RequestEndPsmApp:
                            ServerCommand.RequestEndPsmApp(Tcp);
                            break;

                        case (int)Type.ResponseEndPsmApp:
                            ServerCommand.ResponseEndPsmApp(Tcp);
                            break;

                        case (int)Type.GetLog:
                            ServerCommand.GetLog(Tcp);
                            break;

                        case (int)Type.ClearLog:
                            ServerCommand.ClearLog(Tcp);
                            break;

                        case (int)Type.GetErrStr:
                            ServerCommand.GetErrStr(Tcp);
                            break;

                        case (int)Type.SetAdbExePath:
                            ServerCommand.SetAdbExePath(Tcp);
                            break;

                        case (int)Type.Version:
                            ServerCommand.Version(Tcp);
                            break;

                        case (int)Type.DebugFwd:
                            ServerCommand.DebugFwd(Tcp);
                            break;

                        // Stops the DeviceChecker loop before handing the connection to the
                        // handler.
                        case (int)Type.KillService:
                            dc.RequestStop();
                            ServerCommand.KillService(Tcp);
                            break;

                        // An unknown command number throws; the general catch logs it, and the
                        // connection is still closed.
                        default:
                            throw new Exception();
                    }
                }
            }
            catch (System.IO.IOException )
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex);
            }
            finally
            {
                ns.Close();
                Tcp.Close();
                Console.WriteLine(string.Format("Worker スレッド {0} を終了します", threadId));
            }
        }

    }

    /// <summary>
    /// Calls ServerCommand.UpdateDeviceList once a second until RequestStop. The volatile flag
    /// makes a stop set on a Worker thread visible here, and it takes effect within about one sleep
    /// interval.
    /// </summary>
    public class DeviceChecker
    {
        private volatile bool _shouldStop;

        public DeviceChecker() 
        { 
        }

        public void DoWork()
        {
            while (!_shouldStop)
            {
                ServerCommand.UpdateDeviceList();

                System.Threading.Thread.Sleep(1000);  // 1.0sec
            }
        } 
    
        public void RequestStop()
        {
            _shouldStop = true;
        }    
    }


}
