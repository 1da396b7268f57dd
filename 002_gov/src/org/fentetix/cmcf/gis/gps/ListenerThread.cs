using System;
using System.Threading;
using org.fentetix.cmcf.gis.gps;
using NLog;
using gov.compass.broker.manager.gps.listeners;



namespace org.fentetix.cmcf.gis.gps
{
    /// <summary>
    /// Runs a background thread that asks a BaseListener for a Location once a second and raises
    /// the Location event whenever one comes back. An exception in the loop is logged at debug
    /// level and retried after two seconds. stopListener clears the running flag and disposes the
    /// listener, and pollSocket passes straight through to it.
    /// </summary>
    public class ListenerThread
    {
        private static readonly Logger myLog = LogManager.GetCurrentClassLogger();

        BaseListener mySocket;

        /// <summary>
        /// stopListener clears this flag, and the worker loop checks it once per pass.
        /// </summary>
        protected bool myIsRunning = true;
        Thread myThread;

        public event LocationEventHandler Location;

        public ListenerThread(BaseListener socket)
        {
            // The thread starts before mySocket is assigned. getLocation's null check makes a pass
            // that runs first a no-op.
            myThread = new Thread(new ThreadStart(GetData));
            myThread.IsBackground = true;
            myThread.Start();
            mySocket = socket;
        }

        protected virtual void OnLocation(LocationUpdateEventArgs e)
        {
            if (Location != null)
            {
                // Handlers run on the listener thread, not on the thread that created this object.
                Location(this, e);
            }
        }

        protected void GetData()
        {
            while (myIsRunning)
            {
                try
                {
                    getLocation();

                    Thread.Sleep(1000);//1 second
                }
                catch (Exception ex)
                {
                    myLog.Debug("Error in main listener loop", ex);
                    Thread.Sleep(2000);//2 seconds
                }
            }

        }
        public bool pollSocket()
        {
            return mySocket.pollSocket();
        }

        public void stopListener()
        {
            // The worker may finish one more pass before it sees the flag, and that pass reads
            // from the listener that has just been disposed.
            myIsRunning = false;
            mySocket.Dispose();
        }

        protected void getLocation()
        { 
            if (mySocket != null)
            {

                Location myLocation = mySocket.getGISData();

                int length = 0;
                // Only a non-null Location leads to a debug log of its raw text and a raised
                // event.
                if (myLocation != null)
                {
                    length = myLocation.Raw.Length;
                }
                if (myLocation != null)
                {
                    myLog.Debug("Data received:\r\n" + myLocation.Raw);
                    LocationUpdateEventArgs args = new LocationUpdateEventArgs(myLocation);
                    OnLocation(args);
                }
            }
        }

    }
}
