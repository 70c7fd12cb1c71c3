using System;
using System.IO.Ports;

namespace PsmDeviceExe
{
    /// <summary>
    /// The serial line HTListenerSender relays a debugger session to. Read and Write pass raw
    /// bytes, with no handshake and no timeout.
    /// </summary>
    public class VitaSerialPort
    {
        private SerialPort port;

        public VitaSerialPort(string portName)
        {
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            port.Handshake = Handshake.None;
        }

        public int BytesToRead
        {
            get { return port.BytesToRead; }
        }

        public void Open()
        {
            port.Open();
        }

        public void Close()
        {
            port.Close();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            port.Write(buffer, offset, count);
        }

        /// <summary>
        /// HTReceiver asks for exactly BytesToRead bytes, so a count of 0 returns at once instead of
        /// waiting for the next byte.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            return (count > 0) ? port.Read(buffer, offset, count) : 0;
        }
    }
}
