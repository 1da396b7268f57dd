/*
 * Connection quality levels that GPSManager moves from none through weak to strong.
 */
namespace org.fentetix.cmcf.gis.gps
{
    public enum GPSConnectionStrength
    {
        NO_CONNECTION,
        WEAK_CONNECTION,
        STRONG_CONNECTION
    }
}
