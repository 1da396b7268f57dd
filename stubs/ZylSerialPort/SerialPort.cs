// Stand-in for the commercial ZylSerialPort library, which no package registry serves: only the
// members that SerialListener uses. Mono's System.IO.Ports cannot open a pty and never raises its
// data event, so this opens the port as a device file, the way Mono names ports (COM03 is the
// path COM3, relative to the working directory), and reads it on a thread of its own that raises
// Received with each chunk. The line settings are kept but not applied to the device.

using System;
using System.IO;
using System.Threading;

namespace ZylSerialPort
{
    public delegate void DataEventHandler(object sender, DataEventArgs e);

    public class DataEventArgs : EventArgs
    {
        private readonly byte[] myBuffer;

        public DataEventArgs(byte[] buffer)
        {
            myBuffer = buffer;
        }

        public byte[] Buffer
        {
            get { return myBuffer; }
        }
    }

    public class SerialPort : IDisposable
    {
        public enum SerialCommPort
        {
            None, COM01, COM02, COM03, COM04, COM05, COM06, COM07, COM08, COM09,
            COM10, COM11, COM12, COM13, COM14, COM15, COM16
        }

        public enum SerialBaudRate
        {
            br004800 = 4800,
            br009600 = 9600
        }

        public enum SerialDataWidth
        {
            Eight = 8
        }

        public enum SerialParityBits
        {
            None
        }

        public enum SerialStopBits
        {
            None
        }

        private FileStream myStream;

        public event DataEventHandler Received;

        public SerialCommPort Port { get; set; }
        public SerialBaudRate BaudRate { get; set; }
        public int HardwareFlowControl { get; set; }
        public int SoftwareFlowControl { get; set; }
        public SerialDataWidth DataWidth { get; set; }
        public SerialParityBits ParityBits { get; set; }
        public SerialStopBits StopBits { get; set; }

        /// <summary>
        /// The port while it is open, otherwise None.
        /// </summary>
        public SerialCommPort ConnectedTo
        {
            get { return myStream != null ? Port : SerialCommPort.None; }
        }

        public void Open()
        {
            myStream = new FileStream("COM" + (int)Port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start(myStream);
        }

        private void Read(object stream)
        {
            byte[] buffer = new byte[1024];
            try
            {
                int read;
                while ((read = ((FileStream)stream).Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] chunk = new byte[read];
                    Array.Copy(buffer, chunk, read);
                    if (Received != null) Received(this, new DataEventArgs(chunk));
                }
            }
            catch (Exception)
            {
                // The port was closed under the read.
            }
        }

        public void Close()
        {
            if (myStream != null)
            {
                myStream.Close();
                myStream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
