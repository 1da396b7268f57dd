using System;
using System.Text;
using System.Collections.Generic;
using gov.compass.broker.manager.gps.replicators;
using org.fentetix.cmcf.gis;
using org.fentetix.cmcf.gis.gps;
using System.Xml;
using System.Threading;

namespace gov.compass.broker.manager.Processors
{
    public delegate void GPSDataReceivedEventHandler(object sender, GPSDataReceivedEventArgs e);
    /// <summary>
    /// Singleton that starts the GPS from the settings file, forwards raw data to the replicators,
    /// raises parsed fixes, and restarts the GPS when updates stop.
    /// </summary>
    public class GPSProcessor : IProcessor
    {
        private static NLog.Logger myLog = NLog.LogManager.GetCurrentClassLogger();
        private static GPSProcessor myGPS = null;

        // buffer used to store og incoming gps data
        string myBuffer = "";

        private ASCIIEncoding myASCIIEncoder;

        // the comm port the gps is on
        string myGPSPort;

        // the type of gps (serial, airlink)
        string myGPSType;

        // standard replicator
        List<BaseReplicator> myReplicators;
        
        // the time is last recieved (by the manager) a GPS event
        DateTime? myLastDateReceived;

        // enable / disable monitoring timer
        bool myMonitorTimerEnabled;

        // the interval (in seconds) of the monitoring timer
        int myMonitorTimerInterval;

        // a monitoring timer to detect if the GPS has not sent in an update
        // in an appropriate amount of time, if it has not the manager will
        // attempt to restart the GPS
        Timer myMonitorTimer;

        // a lock used to gurantee that the checking process can't start
        // while it's already running.
        bool myMonitorTimerLock;

        public event GPSDataReceivedEventHandler DataReceived;

        /// <summary>
        /// GetSettings reads the settings file, so a missing or malformed file makes the first
        /// Instance access throw.
        /// </summary>
        private GPSProcessor()
        {
            myReplicators = new List<BaseReplicator>();
            myASCIIEncoder = new System.Text.ASCIIEncoding();
            GetSettings();
        }

        public static GPSProcessor Instance
        {
            get
            {
                if (myGPS == null)
                {
                    myGPS = new GPSProcessor();
                }
                return myGPS;
            }
        }

        #region IProcessor Members

        public void ProcessMessage(string message)
        {
            // GPS cannot take active commands
        }

        /// <summary>
        /// Stops the device before unsubscribing. Replicators are shut down but stay in the list
        /// until SetupReplicators clears them.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                GPSManager.Instance.StopGPS();
                GPSManager.Instance.Location -= new LocationEventHandler(GPSManager_Location);
                
                myLog.Info("Closing GPS replicators");
                foreach (var r in myReplicators)
                {
                    r.Shutdown();
                }
                myLog.Debug("Done");
            }
            catch (Exception e)
            {
                myLog.ErrorException("Error shutting down Serial GPS", e);
            }
        }

                
        public void Start()
        {
            try
            {
                myLog.Info("Starting GPS Processor");

                // Subscribing before activation means no early fix is lost; unsubscribing in
                // Shutdown keeps repeated restarts from adding duplicate handlers.
                GPSManager.Instance.Location += new LocationEventHandler(GPSManager_Location);
                
                // GPS TYPE
                if (this.myGPSType == "Airlink")
                {
                    myLog.Info("Activating Airlink");
                    GPSManager.Instance.ActivateLocalGPSDevice("F78881D9-7F9D-44af-A618-4D8895899074", "", this.myGPSPort);                
                }
                else
                {
                    myLog.Info("Activating Serial");
                    // The serial baud rate is always 4800 here, and GPSPort holds only the port
                    // number, e.g. "3" becomes "COM3".
                    GPSManager.Instance.ActivateLocalGPSDevice("AD7A0278-FC44-44b7-9C34-5B86575103AF", "COM" + this.myGPSPort, "4800");          
                }

                // Start the GPS Monitor timer, if enabled
                if (myMonitorTimerEnabled)
                {
                    if (myMonitorTimer != null)
                    {
                        myMonitorTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        myMonitorTimer.Dispose();
                        myMonitorTimer = null;
                    }
                    // First check after 10 seconds, then every interval; e.g. GPSMonitor 120 gives
                    // a check every 120 seconds. Any earlier timer is stopped first so only one
                    // runs.
                    myMonitorTimer = new Timer(new TimerCallback(GPSMonitorCallback), null, 10000, myMonitorTimerInterval * 1000);
                }
                
            }
            catch (Exception e)
            {
                myLog.ErrorException("Error on StartGPS: ", e);
            }
        }

        /// <summary>
        /// The first tick with no data only starts the clock. A restart therefore happens at least
        /// one interval after that, once the silence is longer than the interval.
        /// </summary>
        private void GPSMonitorCallback(object o)
        {
            try
            {
                // if timer lock is on, already checking
                if (myMonitorTimerLock)
                    return;

                // lock timer
                myMonitorTimerLock = true;

                // check last package time
                if (!myLastDateReceived.HasValue)
                {
                    // no package has ever been received
                    // start timer by setting
                    myLog.Info("No data received yet, setting last receivce time");
                    myLastDateReceived = DateTime.Now;
                }
                else
                {
                    double seconds = (DateTime.Now - myLastDateReceived).Value.TotalSeconds;

                    if (seconds > myMonitorTimerInterval)
                    {
                        myLog.Warn("GPS Monitor timer elapsed.  Restarting GPS");
                        Shutdown();
                        // The restarted GPS gets a full interval again, counted from the new
                        // timer's first tick.
                        myLastDateReceived = null;
                        myLog.Debug("Sleeping");
                        // Pause between stopping and restarting for 30 seconds; the lock flag
                        // makes ticks during the pause return at once.
                        Thread.Sleep(30000);
                        myLog.Debug("Awake");
                        // Settings are read again so edits to the file take effect on restart;
                        // Start then replaces this timer with a new one.
                        GetSettings();
                        Start();
                        myLog.Warn("GPS restart complete");
                    }
                }
            }
            catch (Exception e)
            {
                myLog.ErrorException("Error in timer", e);
            }

            // unlock timer
            myMonitorTimerLock = false;
        }

        /// <summary>
        /// Missing coordinates, elevation and satellites become 0, so a zero is indistinguishable
        /// from no value. Speed stays nullable and GPSTime is set only when known.
        /// </summary>
        protected virtual void OnDataReceived(
            double? Longitude,
            double? Latitude,
            double? Speed,
            double? elevation,
            double bearing,
            int? satellites,
            string fixtype,
            DateTime? gpstime)
        {
            GPSDataReceivedEventArgs args = new GPSDataReceivedEventArgs();
            args.Speed = Speed;
            args.Latitude = Latitude == null ? 0 : Latitude.Value;
            args.Longitude = Longitude == null ? 0 : Longitude.Value;
            args.Elevation = elevation == null ? 0 : elevation.Value;
            args.Bearing = bearing.ToString(System.Globalization.CultureInfo.InvariantCulture);
            args.Satellites = satellites == null ? 0 : satellites.Value;
            args.FixType = fixtype;
            if (gpstime != null) {
                args.GPSTime = (DateTime)gpstime;
            }

            if (DataReceived != null)
            {
                DataReceived(this, args);
            }
        }

        #endregion

        /// <summary>
        /// Check the buffer start, removing and bad data
        /// such as half sent NMEA messages missing the header
        /// </summary>
        private void CheckBufferStart()
        {
            //try to see if the first message is valid
            if (myBuffer.Length > 0 && myBuffer.Substring(0, 1) != "$")
            {
                // Drops a partial sentence before the first '$'. If no '$' exists the buffer is
                // left as it is.
                int X = myBuffer.IndexOf("$");
                if (X > 0)
                {
                    myBuffer = myBuffer.Substring(X);
                }
            }
        }

        /// <summary>
        /// Extracts a message from the buffer
        /// </summary>
        /// <returns>A message if available, otherwise null</returns>
        private string ExtractMessage()
        {
            if (myBuffer.Length > 0)
            {
                // Takes everything up to the last newline. The remainder kept starts at that
                // newline, not after it.
                int i = myBuffer.LastIndexOf("\n");

                if (i > 0)
                {
                    string x = myBuffer.Substring(0, (i + 1));

                    //store the rest for the next time
                    myBuffer = myBuffer.Substring(i);

                    return x;
                }
                else
                {
                    //no new lines in the buffer yet
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads settings and determines what the GPS is, starts monitors
        /// </summary>
        private void GetSettings()
        {
            // open settings file
            string cachepath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                @"\CoMPASS\manager\Settings.config";

            XmlDocument doc = new XmlDocument();
            // With the resolver off, external entities and DTDs in the settings file are not
            // fetched.
            doc.XmlResolver = null;
            doc.Load(cachepath);

            // GPSType and GPSPort are required; if either node is missing this throws with a null
            // reference.
            this.myGPSType = doc.SelectSingleNode("/settings/GPSType").InnerText;
            this.myGPSPort = doc.SelectSingleNode("/settings/GPSPort").InnerText;

            // monitor settings
            string timerConfig = "";
            if (doc.SelectSingleNode("/settings/GPSMonitor") != null)
            {
                timerConfig = doc.SelectSingleNode("/settings/GPSMonitor").InnerText;
                if (timerConfig.Trim() != "")
                {
                    // A non-numeric value throws. Zero or less leaves monitoring as it was, and
                    // once enabled it is never turned off by a reload.
                    this.myMonitorTimerInterval = int.Parse(timerConfig);
                    if (this.myMonitorTimerInterval > 0)
                    {
                        this.myMonitorTimerEnabled = true;
                    }
                }
            }
           
            SetupReplicators(doc);
        }

        void GPSManager_Location(object sender, LocationUpdateEventArgs e)
        {
            try
            {
                // Any update counts as activity for the monitor, even one without a position.
                myLastDateReceived = DateTime.Now;

                // Raw data goes to the replicators even when there is no fix.
                RawDataReceived(e.Location.Raw);
                if (!e.Location.NoPosition)
                {
                    OnDataReceived(
                        e.Location.Longtitude,
                        e.Location.Latitude,
                        e.Location.Speed,
                        e.Location.Elevation,
                        e.Location.Bearing,
                        e.Location.Satellites,
                        e.Location.FixType,
                        e.Location.GPSTime);
                }
            }
            catch (Exception err)
            {
                myLog.ErrorException("Error processing location", err);
            }
        }

        /// <summary>
        /// Sends raw data to all replicators
        /// </summary>
        /// <param name="data"></param>
        private void RawDataReceived(string data)
        {
            try
            {
                foreach (var r in myReplicators)
                {
                    try
                    {
                        // Bytes are ASCII encoded, so characters outside ASCII become '?'. One
                        // failing replicator does not stop the others.
                        r.Send(myASCIIEncoder.GetBytes(data));
                    }
                    catch (Exception e)
                    {
                        myLog.ErrorException("Unable to send on a replicator", e);
                    }
                }

            }
            catch (Exception e)
            {
                myLog.ErrorException("Error sending on replicator", e);
            }
        }

        /// <summary>
        /// Setups the replicators from the config file
        /// </summary>
        /// <param name="config"></param>
        private void SetupReplicators(XmlDocument config)
        {
            // Cleared first so a reload after restart does not add the replicators twice.
            myReplicators.Clear();
            XmlNode xml = config.SelectSingleNode("/settings/GPSReplicator");

            if(xml != null)
            {
                foreach (XmlNode r in xml.ChildNodes)
                {
                    if (r.Name == "UDP")
                    {
                        try
                        {
                            myLog.Info("Creating UDP replicator");
                            // Missing host or port throws and is logged, and only that replicator
                            // is skipped.
                            string ip = r.Attributes["host"].Value;
                            string port = r.Attributes["port"].Value;

                            // check to see if airlink format should be used
                            bool isAirlink = false;
                            // An invalid airlink value leaves the format off.
                            if (r.Attributes["airlink"] != null)
                                bool.TryParse(r.Attributes["airlink"].Value, out isAirlink);

                            UDPReplicator rep = new UDPReplicator(ip, int.Parse(port));
                            // for airlink, set the enabled status of the replicator
                            // defaults to false anyway
                            rep.IsAirlinkFormat = isAirlink;
                            myReplicators.Add(rep);
                        }
                        catch (Exception e)
                        {
                            myLog.ErrorException("Error starting replicator", e);
                        }
                    }
                }
            }
        }
    }
}
