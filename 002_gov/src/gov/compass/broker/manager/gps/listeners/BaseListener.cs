/*
 * Abstract source of NMEA text. Subclasses supply raw text through getSocketData and a readiness
 * check through pollSocket. getGISData gathers that text in a string buffer across calls, drops
 * anything before the first '$', cuts off the block that ends at the last newline, and passes it
 * to NMEAConverter.convertNMEA to get a Location. A sentence that arrives only in part stays
 * buffered until a later call completes it.
 */
using System;
using org.fentetix.cmcf.gis.gps;

using NLog;

namespace gov.compass.broker.manager.gps.listeners
{
    public delegate void ListenerDataReceivedDelegate(BaseListener listener, byte[] data);

    public abstract class BaseListener : IDisposable
    {
        private static readonly Logger myLog = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Text received but not yet converted. It lasts across calls and is not locked.
        /// </summary>
        string myBuffer;

        public BaseListener()
        {
            myBuffer = "";
        }

        protected abstract string getSocketData();
        public abstract bool pollSocket();

        public Location getGISData()
        {
            Location returnLocation = null;

            try
            {
                string data = getSocketData();

                // The check runs before new data is added. A buffer over 50000 characters is
                // thrown away whole, which bounds memory when no newline ever arrives.
                if (myBuffer.Length > 50000)
                {
                    myBuffer = "";
                }

                myBuffer += data;

                // The return value is ignored because the method updates myBuffer itself.
                CheckBufferStart();

                string buffer = ExtractMessage();

                // A null or empty result means no complete line has arrived yet.
                if (buffer == null || buffer == "")
                {
                    return null;
                }

                returnLocation = NMEAConverter.convertNMEA(buffer);

            }
            catch (Exception ex)
            {
                // Any exception, whether from the subclass read or from the conversion, is logged
                // here, and the method then returns null.
                myLog.ErrorException("Unable to read GIS Data", ex);
            }

            return returnLocation;
        }

        private string ExtractMessage()
        {
            if (myBuffer.Length > 0)
            {
                // Example: for the buffer "$A\n$B", endLine is 2, so "$A\n" is returned and the
                // buffer keeps "\n$B". The next CheckBufferStart trims that leading newline down
                // to "$B". A newline at index 0 counts as no line.
                int endLine = myBuffer.LastIndexOf("\n");

                if (endLine > 0)
                {
                    string returnBuffer = myBuffer.Substring(0,endLine + 1);
                    myBuffer = myBuffer.Substring(endLine); 

                    return returnBuffer;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        private string CheckBufferStart()
        {
            if (myBuffer.Length > 0)
            {
                // When the buffer has no '$' at all (IndexOf gives -1), it is left unchanged.
                if (myBuffer.Substring(0, 1) != "$")
                {
                    int pos = myBuffer.IndexOf("$");

                    if (pos > 0)
                    {
                        myBuffer = myBuffer.Substring(pos);
                    }
                }
            }

            return myBuffer;
        }

        public event ListenerErrorDelegate ListenerError;

        /// <summary>
        /// Does nothing by default. Subclasses override it to release their transport.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

}
