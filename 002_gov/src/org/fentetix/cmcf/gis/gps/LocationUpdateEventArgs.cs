/*
 * Event payload that carries one Location to handlers of the Location event. ListenerThread
 * creates one for each fix, and the location can only be set through the constructor.
 */
using System;

using org.fentetix.cmcf.gis.gps;

namespace org.fentetix.cmcf.gis.gps
{
    public class LocationUpdateEventArgs : EventArgs
    {


        Location myLocation;

        public Location Location
        {
            get { return myLocation; }
        }

        public LocationUpdateEventArgs(Location location)
        {
            myLocation = location;
        }



    }
}
