/*
 * Keeps one shared GPS manager that maps device identifiers from a fixed table to a UDP or serial
 * listener thread, starts that listener, and passes each location update on to subscribers of its
 * Location event. Callers start a device with ActivateLocalGPSDevice, which ignores calls while
 * the GPS is already active, so StopGPS must run first to switch or restart a device. Connection
 * strength is set to no connection on activation, to weak once the listener's poll succeeds, and
 * to strong when an update reports more than three satellites. Subscribers that are Windows Forms
 * controls get updates on their own thread.
 */
using System;
using System.Collections.Generic;
using org.fentetix.cmcf.gis.gps;

using gov.compass.broker.manager.gps.listeners;
using System.Windows.Forms;

namespace org.fentetix.cmcf.gis
{
    public class GPSManager
    {
        static NLog.Logger myLog = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created by ActivateLocalGPSDevice and left in place after StopGPS, which only stops it
        /// and unhooks LocationUpdate.
        /// </summary>
        private ListenerThread myListenerThread;

        /// <summary>
        /// Static and filled by the constructor, keyed by device identifier with a display name as
        /// the value; ActivateLocalGPSDevice accepts only keys found here.
        /// </summary>
        private static System.Collections.Hashtable mySupportedGPSDevices = new System.Collections.Hashtable();

        public event LocationEventHandler Location;

        protected GPSConnectionStrength myGPSConnectionStrength;

        private static GPSManager myInstance = null;

        /// <summary>
        /// Set only when the listener's poll succeeds and cleared by StopGPS; while it is true,
        /// activation requests are ignored.
        /// </summary>
        private bool isGPSActive = false;

        /// <summary>
        /// Created on first access; every caller, including the GPS processor, shares this one
        /// instance and its Location event.
        /// </summary>
        public static GPSManager Instance
        {
            get
            {
                if (myInstance == null)
                {
                    myInstance = new GPSManager();
                }
                return myInstance;
            }
        }

        protected GPSManager()
        {
            loadGPSDevices();
        }

        /// <summary>
        /// Load all the currently supported devices into a hash table
        /// </summary>
        protected void loadGPSDevices()
        {
            mySupportedGPSDevices.Add("F78881D9-7F9D-44af-A618-4D8895899074", "Airlink Pinpoint UDP");
            mySupportedGPSDevices.Add("AD7A0278-FC44-44b7-9C34-5B86575103AF", "NMEA Serial Port");
        }

        public Boolean IsGPSActive
        {
            get
            {
                return isGPSActive;
            }
        }

        public GPSConnectionStrength GPSConnectionStrength
        {
            get
            {
                return myGPSConnectionStrength;
            }
        }

        /// <summary>
        /// Unhooks LocationUpdate before stopping, so updates from this listener no longer reach
        /// subscribers; the strength value stays as it was.
        /// </summary>
        public void StopGPS()
        {
            myLog.Info("Stopping GPS");
            this.isGPSActive = false;
            if (this.myListenerThread != null)
            {
                this.myListenerThread.Location -= new LocationEventHandler(LocationUpdate);
                this.myListenerThread.stopListener();
            }
        }

        /// <summary>
        /// The two strings mean different things per device: for the UDP entry the value is the
        /// port number and the config is not used; for the serial entry the config is the port name
        /// (e.g. "COM3") and the value is the baud rate (e.g. "4800"). Unknown identifiers, and any
        /// call while the GPS is active, do nothing.
        /// </summary>
        public void ActivateLocalGPSDevice(String myGPSDeviceGUID, String DeviceConfig, String DeviceValue)
        {
            if (!this.isGPSActive)
            {
                if (mySupportedGPSDevices.ContainsKey(myGPSDeviceGUID))
                {
                    //ACTIVATE GPS
                    this.myGPSConnectionStrength = GPSConnectionStrength.NO_CONNECTION;

                    try
                    {
                        switch (myGPSDeviceGUID)
                        {
                            case "F78881D9-7F9D-44af-A618-4D8895899074":
                                //DEVICE CONFIG VALUES SHOULD BE IN DEVICEVALUE PARAMATER, IP ADDRESS IS EMPTY, PORT IE INSIDE DEVICEVALUE
                                int udp_port = Convert.ToInt32(DeviceValue);
                                // A port that is not numeric makes Convert.ToInt32 throw; the
                                // catch below logs it and the GPS stays inactive.
                                myListenerThread = new ListenerThread(new gov.compass.broker.manager.gps.listeners.UDPListener(udp_port));
                                myLog.Info("New Pinpoint socket on port: " + udp_port);
                                myListenerThread.Location += new LocationEventHandler(LocationUpdate);
                                break;
                            case "425DF1DA-77E2-4ca4-BA93-D021233A0814":
                            case "AD7A0278-FC44-44b7-9C34-5B86575103AF":
                                // serial port
                                // CONFIG VALUE HOLDS COMPORT INFO, THE DEVICEVALUE HOLDS BAUDRATE INFO
                                if (DeviceConfig != null && DeviceConfig != string.Empty && DeviceValue != null && DeviceValue != string.Empty) 
                                {
                                    // Reached only when both the port name and the baud rate are
                                    // non-empty; the baud text must parse as an integer, or the
                                    // catch below logs the failure.
                                    int _baudrate = Convert.ToInt32(DeviceValue);

                                    myListenerThread = new ListenerThread(new gov.compass.broker.manager.gps.listeners.SerialListener(DeviceConfig, _baudrate));
                                    myListenerThread.Location += new LocationEventHandler(LocationUpdate);
                                }
                                break;
                        }

                        if (myListenerThread != null)
                        {
                            // The GPS counts as active only if the listener's poll reports
                            // success; otherwise a later activation call tries again.
                            if (myListenerThread.pollSocket())
                            {
                                isGPSActive = true;
                                myGPSConnectionStrength = GPSConnectionStrength.WEAK_CONNECTION;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        myLog.ErrorException("Unable to activate GPS", e);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the invocation list one subscriber at a time, so an exception in one handler is
        /// logged and the other handlers still run; the outer catch swallows anything else.
        /// </summary>
        protected virtual void OnLocation(LocationUpdateEventArgs e)
        {
            try
            {
                if (Location != null)
                {
                    Delegate[] subscibers = Location.GetInvocationList();
                    foreach (Delegate subscriber in subscibers)
                    {
                        LocationEventHandler locationEvent = (LocationEventHandler)subscriber;

                        try
                        {
                            // we need to work around cross threading issues
                            // so first detect whether the subscriber lives
                            // within a form.
                            if (locationEvent.Target is System.Windows.Forms.Control)
                            {
                                // get the control in question
                                System.Windows.Forms.Control control = locationEvent.Target as Control;

                                // skip controls whose handle has not been created yet
                                if (!control.IsHandleCreated)
                                    continue;

                                // marshal onto the control's thread when required
                                if (control != null && !control.IsDisposed && control.InvokeRequired)
                                {
                                    // BeginInvoke queues the handler on the control's UI thread
                                    // and returns at once, so exceptions thrown by that handler
                                    // are not caught here.
                                    control.BeginInvoke(locationEvent, new object[] { this, e });
                                    continue;
                                }
                            }

                            // this is normal delegate event to process
                            locationEvent.Invoke(this, e);
                        }
                        catch (Exception ex)
                        {
                            myLog.ErrorException("FirePointerMoveEvent delegate failed.", ex);
                        }               
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// More than three satellites, that is four or more, raises the strength to strong; a null
        /// satellite count counts as zero. Nothing here lowers it again, so it stays strong until
        /// the next activation resets it.
        /// </summary>
        protected void LocationUpdate(object sender, LocationUpdateEventArgs e)
        {
            //update our strength
            if (e.Location != null && (e.Location.Satellites ?? 0) > 3)
            {
                myGPSConnectionStrength = GPSConnectionStrength.STRONG_CONNECTION;
            }

            OnLocation(e);
        }

        /// <summary>
        /// Returns the shared static table itself, so changes a caller makes affect which devices
        /// ActivateLocalGPSDevice accepts.
        /// </summary>
        public System.Collections.Hashtable GetSupportedGPSDevices()
        {
            return mySupportedGPSDevices;
        }

        /// <summary>
        /// Builds defaults for a device's settings: the UDP entry gets port 21005, the serial
        /// entries get baud 4800 plus the current serial port names. An unknown id gives a
        /// GPSConfig with nothing set here, and on error the log records it and the partly filled
        /// config is still returned.
        /// </summary>
        public GPSConfig GetGPSConfigurationData(String id)
        {
            GPSConfig gps = new GPSConfig();

            try
            {
                // Port names are read for every id, though only the serial branch uses them.
                String[] com_ports = System.IO.Ports.SerialPort.GetPortNames();
                List<String> available_ports = new List<string>(com_ports.Length);

                switch (id)
                {
                    //UDP LISTENER CONFIG REQUIRES A PORT NUMBER
                    case "F78881D9-7F9D-44af-A618-4D8895899074":
                        gps.DefaultValue = "21005";
                        gps.gpsValueTypes = GPSConfigValueTypes.GPSValueTypes.UDP_PORT;
                        break;

                    case "425DF1DA-77E2-4ca4-BA93-D021233A0814":
                    //NMEA DEVICE ON SERIAL PORT
                    case "AD7A0278-FC44-44b7-9C34-5B86575103AF":
                        gps.DefaultValue = "4800";

                        for (int i = 0; i < com_ports.Length; i++)
                        {
                            available_ports.Add(com_ports[i]);
                        }
                        gps.Devices = available_ports;

                        gps.gpsValueTypes = GPSConfigValueTypes.GPSValueTypes.BAUD_RATE;
                        break;
                }
            }
            catch (Exception err)
            {
                myLog.ErrorException("GPS Configs:", err);
            }

            return gps;
        }

        
    }
}
