/*
 * Location handler signature used by the IGPS interface's LocationUpdate event.
 */
namespace org.fentetix.cmcf.gis.gps
{
    public delegate void LocationUpdateEventHandler(object sender, LocationUpdateEventArgs args);
}
