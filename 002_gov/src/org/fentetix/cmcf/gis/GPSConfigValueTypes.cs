/*
 * Lists the kinds of GPS setting (baud rate, UDP port and COM port) with fixed numbers 0 to 2.
 */
namespace org.fentetix.cmcf.gis
{
    public class GPSConfigValueTypes
    {
        public enum GPSValueTypes
        {
            BAUD_RATE = 0,
            UDP_PORT = 1,
            COM_PORT = 2
        }

        public GPSConfigValueTypes()
        { 
        }
    }
}
