/*
 * Mutable record that pairs a device identifier with a configuration string and a value string.
 * The constructor sets all three, and properties can change them later. Nothing is parsed or
 * checked, so any string, including null, is stored as given.
 */
using System;

namespace org.fentetix.cmcf.gis
{
    public class GPSDevice
    {
        protected String myGPSDeviceGUID;
        protected String myDeviceConfig;
        protected String myDeviceValue;

        public GPSDevice(String deviceId, String deviceConfig, String deviceValue)
        {
            myGPSDeviceGUID = deviceId;
            myDeviceConfig = deviceConfig;
            myDeviceValue = deviceValue;
        }

        public String GPSDeviceGUID
        {
            get { return myGPSDeviceGUID; }
            set { myGPSDeviceGUID = value; }
        }

        public String DeviceConfig
        {
            get { return myDeviceConfig; }
            set { myDeviceConfig = value; }
        }

        public String DeviceValue
        {
            get { return myDeviceValue; }
            set { myDeviceValue = value; }
        }
    }
}
