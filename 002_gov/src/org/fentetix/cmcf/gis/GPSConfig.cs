/*
 * Plain holder for a list of device strings, a default value, and the kind of setting they
 * configure.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace org.fentetix.cmcf.gis
{
    public class GPSConfig
    {
        public List<string> Devices;
        public string DefaultValue;
        public GPSConfigValueTypes.GPSValueTypes gpsValueTypes;
    }
}
