/*
 * Reads NMEA from a serial port through ZylSerialPort. The port's Received event pushes byte
 * chunks into a locked queue. getSocketData, called from BaseListener.getGISData, drains the whole
 * queue into one ASCII string, and pollSocket reports whether any chunk is waiting. Dispose
 * unhooks the handler, closes and disposes the port, and then nulls it, so a second call finds
 * nothing to release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using ZylSerialPort;
using NLog;

namespace gov.compass.broker.manager.gps.listeners
{
    class SerialListener : BaseListener
    {
        private static readonly Logger myLog = LogManager.GetCurrentClassLogger();

        private SerialPort mySerialPort;
        private Queue<byte[]> myBufferQueue;

        /// <summary>
        /// Construction failures are logged and swallowed, leaving a listener that may have no open
        /// port; the queue is made first, so it is never null.
        /// </summary>
        public SerialListener(string port, int rate):base()
        {
            myBufferQueue = new Queue<byte[]>();
            try
            {
                mySerialPort = new SerialPort();
                // A four-character name is rewritten to "COM0" plus its last character, so "COM3"
                // becomes "COM03" before Enum.Parse. A five-character name such as "COM12" is
                // parsed as given.
                if (port.Length == 4)
                {
                    port = "COM0" + port.Substring(port.Length - 1, 1);
                }
                mySerialPort.Port = (SerialPort.SerialCommPort)Enum.Parse(typeof(SerialPort.SerialCommPort), port);
                // Enum.Parse on numeric text returns the member whose underlying value is that
                // number, without checking that such a member is defined.
                mySerialPort.BaudRate = (SerialPort.SerialBaudRate)Enum.Parse(typeof(SerialPort.SerialBaudRate), rate.ToString());
                // Flow control, data width, parity and stop bits are fixed here and are not taken
                // from any setting.
                mySerialPort.HardwareFlowControl = 0;
                mySerialPort.SoftwareFlowControl = 0;
                mySerialPort.DataWidth = SerialPort.SerialDataWidth.Eight;
                mySerialPort.ParityBits = SerialPort.SerialParityBits.None;
                mySerialPort.StopBits = SerialPort.SerialStopBits.None;

                // Dispose later removes this same handler.
                mySerialPort.Received += new DataEventHandler(mySerialPort_Received);

                // If Open throws, mySerialPort stays assigned. getSocketData then checks
                // ConnectedTo against 0 before reading.
                mySerialPort.Open();
            }
            catch (Exception ex)
            {
                myLog.ErrorException("Failure with NMEA Connection", ex);
            }
        }

        /// <summary>
        /// Runs on whatever thread the port raises its events on, and shares its lock with
        /// getSocketData. Null buffers are ignored.
        /// </summary>
        void mySerialPort_Received(object sender, DataEventArgs e)
        {
            if (e.Buffer != null)
            {
                lock (myBufferQueue)
                {
                    // If more than 1000 chunks pile up undrained, all of them are dropped before
                    // the new one is added. The queue therefore never holds more than 1001 chunks,
                    // and old data is lost rather than memory growing.
                    if (myBufferQueue.Count > 1000)
                    {
                        myBufferQueue.Clear();
                    }
                    myBufferQueue.Enqueue(e.Buffer);
                }
            }
        }

        void mySerialPort_ErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
        {
            
        }

        #region BaseListener Members

        /// <summary>
        /// Returns "" when there is no port or ConnectedTo is 0. Otherwise it drains every chunk in
        /// arrival order under the lock, joins them through a MemoryStream, and decodes them
        /// outside the lock. ASCII decoding turns bytes above 127 into '?'.
        /// </summary>
        protected override string getSocketData()
        {
            string returnvalue = "";
            if (mySerialPort != null)
            {
                if (mySerialPort.ConnectedTo != 0)
                {
                    byte[] data;
                    MemoryStream ms = new MemoryStream();
                    lock (myBufferQueue)
                    {
                        while (myBufferQueue.Count > 0)
                        {
                            data = myBufferQueue.Dequeue();
                            ms.Write(data, 0, data.Length);
                        }
                    }

                    // Rewinds the stream so that the read copies every byte written from the
                    // start.
                    ms.Position = 0;
                    data = new byte[ms.Length];
                    ms.Read(data, 0, data.Length);
                    ms.Close();
                    ms.Dispose();

                    returnvalue = System.Text.Encoding.ASCII.GetString(data, 0, data.Length);
                }
            }

            return returnvalue;
        }

        public override bool pollSocket()
        {
            // Reads Count without taking the lock, so the result is only a snapshot that may
            // change before the caller acts on it.
            int chunksInQueue = myBufferQueue.Count;

            if (chunksInQueue > 0)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Each step has its own try block, so a failure while unhooking or closing does not skip
        /// the later steps. The field is nulled only after Dispose succeeds, so if Dispose throws,
        /// a later call tries again.
        /// </summary>
        public override void Dispose()
        {
            try // appears it could be called twice, the second time the object is null, so well check for null to prevent exception
            {
                myLog.Info("Disposing port");
                if (mySerialPort != null)
                {
                    myLog.Info("Port available to dispose");

                    try
                    {
                        // A new delegate for the same method and target compares equal to the one
                        // added in the constructor, so this removes that handler.
                        mySerialPort.Received -= new DataEventHandler(mySerialPort_Received);
                    }
                    catch (Exception ex)
                    {
                        myLog.ErrorException("Error removing port receive listener", ex);
                    }

                    try
                    {
                        myLog.Info("Closing port");
                        mySerialPort.Close();
                    }
                    catch (Exception ex)
                    {
                        myLog.ErrorException("Error closing port", ex);
                    }

                    try
                    {
                        myLog.Info("Disposing port");
                        mySerialPort.Dispose();
                        mySerialPort = null;
                    }
                    catch (Exception ex)
                    {
                        myLog.ErrorException("Error disposing port", ex);
                    }

                }
            }
            catch (Exception ex)
            {
                myLog.ErrorException("Error final disposing port", ex);
            }
        }

        #endregion
    }
}
