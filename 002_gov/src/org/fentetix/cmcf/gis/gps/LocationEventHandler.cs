/*
 * Handler signature for GPSManager and listener location events with update arguments.
 */
namespace org.fentetix.cmcf.gis.gps
{
    public delegate void LocationEventHandler(object sender, LocationUpdateEventArgs e);
}
