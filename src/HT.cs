/*
 * Bridges one TCP debugger connection on localhost to a serial port and moves bytes in both
 * directions on two threads. HTListenerSender.DoWork accepts the connection, opens the serial port
 * and starts an HTReceiver thread that copies serial input to the socket. DoWork itself then
 * copies length-prefixed packets from the socket to the serial port. Each loop stops when
 * RequestStop sets its volatile flag or when an I/O error occurs, and Terminate stops the receiver
 * and closes the serial port, stream and listener.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO.Ports;
using System.IO;
using PsmDeviceDll;

namespace PsmDeviceExe
{
    public class HTListenerSender
    {
        private const int InitialSize = 2000;

        SocketStream stream = new SocketStream("HTListenerSender");

        TcpListener  listener;
        NetworkStream ns;
        VitaSerialPort serial;
        HTReceiver receiver;
        int    port;
        string comPort;
        int bufSize = InitialSize;
        byte[] Soc2SerBuf = new byte[InitialSize];
        private volatile bool _shouldStop;

        public HTListenerSender(int port, string comPort)
        {
            this.port = port;
            this.comPort = comPort;
        }

        public void DoWork()
        {
              // IP
            String address = "localhost";
            IPAddress ip = Dns.Resolve(address).AddressList[0];
            
            // 待機ポートを設定
            listener = new TcpListener(ip, port);
            listener.Start();
            Console.WriteLine("Port {0} のListenを開始しました。", port);

            // リスナーで接続待機
            // Blocks until a single debugger connects. Only one client is ever accepted. Terminate
            // stops the listener while it waits when a later -debug_fwd replaces this one.
            TcpClient tcp;
            try
            {
                tcp = listener.AcceptTcpClient();
            }
            catch (SocketException)
            {
                return;
            }

            ns = tcp.GetStream();
            Console.WriteLine("Debugger Session が接続しました。");

            // Serial Port
            serial = new VitaSerialPort(comPort);
            serial.Open();

            receiver = new HTReceiver(ns, serial);
            Thread serialReceiverThread = new Thread( new ThreadStart(receiver.DoWork) );
            serialReceiverThread.Start();

            // Runs until RequestStop, a closed connection or a zero-length packet. Resources are
            // not released here; Terminate releases them.
            try
            {
                while (!_shouldStop)
                {
                    int len = SocketToSerial(ns, serial);

                    if (len == 0)   // connection closed (gracefully)
                        break;

                    Thread.Sleep(1);
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex);
            }
        }

        public void Terminate()
        {
            if (receiver != null)
                receiver.RequestStop();

            if (serial != null)
                serial.Close();

            if (ns != null)
            {
                ns.Close();
                ns.Dispose();
            }

            if (listener != null)
                listener.Stop();
        }

        public void RequestStop()
        {
            _shouldStop = true;
        }

        /// <summary>
        /// Reads a length through this class's own SocketStream, then copies that many payload
        /// bytes to the serial port in chunks of at most 2000. For a length of 4500, reads ask for
        /// 2000, 2000 and 500, and each chunk is written as soon as it arrives. Returns 0 for a
        /// zero length or when the peer closes mid-payload, which ends DoWork; a negative length
        /// throws IOException, which DoWork swallows.
        /// </summary>
        int SocketToSerial(NetworkStream ns, VitaSerialPort serial)
        {
            stream.Begin(ns);
            int len = stream.ReadInt();
            stream.End();

            if (len < 0)
                throw new IOException("Invalid packet length: " + len);

            if (len != 0)
            {
                int remaining = len;
                int total = 0;
                while (remaining > 0)
                {
                    // Read may return fewer bytes than asked for, so the loop counts down
                    // remaining instead of assuming full chunks.
                    int n = ns.Read(Soc2SerBuf, 0, Math.Min(remaining, Soc2SerBuf.Length));

                    if (n == 0)
                        return 0;

                    serial.Write(Soc2SerBuf, 0, n);
                    remaining -= n;
                    total += n;
                }
                len = total;
            }

            return len;
        }
    }


    public class HTReceiver
    {
        private const int InitialSize = 2000;

        NetworkStream ns;
        VitaSerialPort serial;
        byte[] Ser2SocBuf = new byte[InitialSize];
        /// <summary>
        /// Volatile, so a RequestStop made from the sender's thread is seen by this thread's loop.
        /// </summary>
        private volatile bool _shouldStop;

        public HTReceiver(NetworkStream ns, VitaSerialPort serial)
        {
            this.ns = ns;
            this.serial = serial;
        }

        /// <summary>
        /// Polls every 5 ms. SerialToSocket catches its own errors and sets the stop flag, so the
        /// loop ends after the next sleep.
        /// </summary>
        public void DoWork()
        {

            try
            {
                while (!_shouldStop)
                {
                    SerialToSocket(ns, serial);

                    Thread.Sleep(5);
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex);
            }

            Console.WriteLine("HTReceiver スレッドを終了します");
        }


        /// <summary>
        /// Reads up to the count the port reports as buffered and forwards exactly the number of
        /// bytes actually read.
        /// </summary>
        void SerialToSocket(NetworkStream ns, VitaSerialPort serial)
        {

            try
            {
                int n = serial.BytesToRead;
                int len = serial.Read(Ser2SocBuf, 0, n);
                ns.Write(Ser2SocBuf, 0, len);
            }
            catch (Exception ex)
            {
                Console.WriteLine("\nError. Guid format exception. {0}", ex);
                _shouldStop = true;

            }
        }


        public void RequestStop()
        {
            _shouldStop = true;
        }

    }
    
}
