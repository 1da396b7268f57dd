/*
 * Reads NMEA from UDP. It binds an IPv4 datagram socket to the given port on every interface with
 * address reuse on, and getSocketData drains every datagram currently waiting into one ASCII
 * string. pollSocket waits up to two seconds for data, and both Dispose and the finalizer close
 * the socket.
 */
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using NLog;

namespace gov.compass.broker.manager.gps.listeners
{
    class UDPListener : BaseListener
    {
        private static readonly Logger myLog = LogManager.GetCurrentClassLogger();

        protected Socket mySocket;

        public UDPListener(int port)
            : base()
        {
            mySocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint myIPEndPoint = new IPEndPoint(IPAddress.Any, port);
            // Set before Bind, because address reuse only affects a bind that comes after it.
            mySocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            mySocket.Bind(myIPEndPoint);
        }

        #region Disposable Code

        ~UDPListener()
        {
            Dispose(true);
        }

        /// <summary>
        /// Release resources by disposing all inner objects.
        /// </summary>
        public override void Dispose()
        {
            Dispose(false);
        }

        /// <summary>
        /// The flag is ignored, and both paths just close the socket.
        /// </summary>
        protected virtual void Dispose(bool b)
        {
            mySocket.Close();
        }

        #endregion

        #region BaseListener Members

        protected override string getSocketData()
        {
            string returnValue = "";

            byte[] buffer = new byte[2048];
            int read = 0;
            ASCIIEncoding encoder = new ASCIIEncoding();

            // Each Receive returns one datagram. The loop runs while Available is above zero, so
            // every datagram already queued is joined into one string.
            while (mySocket.Available > 0)
            {
                read = mySocket.Receive(buffer);
                returnValue += encoder.GetString(buffer, 0, read);
            }

            return returnValue;
        }

        public override bool pollSocket()
        {
            // The Poll timeout is in microseconds, so 2000000 means a wait of up to two seconds.
            return mySocket.Poll(2000000, SelectMode.SelectRead);
        }

        #endregion
    }
}
