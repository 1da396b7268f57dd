/*
 * Holds one GPS fix. Longitude, latitude and satellite count are fixed at construction and
 * read-only, while the other values are settable. Speed, Elevation, GPSTime and Satellites are
 * nullable, so "not reported" stays distinct from zero. Raw carries the source text, which
 * ListenerThread logs. BearingText turns the numeric bearing into one of 16 compass names by
 * checking ranges in turn.
 */
using System;


namespace org.fentetix.cmcf.gis.gps
{
    public class Location
    {
        double myLongitude;
        double myLatitude;
        int? mySatellites;

        /// <summary>
        /// Bearing in degrees. It has no range check; only BearingText interprets it.
        /// </summary>
        double myBearing;

        string myId;

        string myRaw;

        bool myNoPosition;

        double? mySpeed;

        double? myElevation;

        string myFixType;

        DateTime? myGPSTime;


        public double? Speed
        {
            get { return mySpeed; }
            set { mySpeed = value; }
        }

        public double? Elevation
        {
            get { return myElevation; }
            set { myElevation = value; }
        }

        public string BearingText
        {
            get
            {
                // North covers 348.75 up to but not including 361, plus 0 up to 11.25, so 360.5
                // gives "N". A negative bearing, one of 361 or more, or NaN fails every range and
                // reaches "??".
                if ((myBearing >= 348.75 && myBearing < 361) || (myBearing >= 0 && myBearing < 11.25))
                    return "N";

                if (myBearing >= 11.25 && myBearing < 33.75)
                    return "NNE";

                // Some edges in these ranges use .5 rather than .25. For example, 56.4 gives "NE",
                // 56.5 gives "ENE", 101.4 gives "E" and 101.5 gives "ESE".
                if (myBearing >= 33.75 && myBearing < 56.5)
                    return "NE";

                if (myBearing >= 56.5 && myBearing < 78.75)
                    return "ENE";

                if (myBearing >= 78.75 && myBearing < 101.5)
                    return "E";

                if (myBearing >= 101.5 && myBearing < 123.75)
                    return "ESE";

                if (myBearing >= 123.75 && myBearing < 146.5)
                    return "SE";

                if (myBearing >= 146.5 && myBearing < 168.75)
                    return "SSE";

                if (myBearing >= 168.75 && myBearing < 191.25)
                    return "S";

                if (myBearing >= 191.25 && myBearing < 213.75)
                    return "SSW";

                if (myBearing >= 213.75 && myBearing < 236.25)
                    return "SW";

                if (myBearing >= 236.25 && myBearing < 258.75)
                    return "WSW";

                if (myBearing >= 258.75 && myBearing < 281.25)
                    return "W";

                if (myBearing >= 281.25 && myBearing < 303.75)
                    return "WNW";

                if (myBearing >= 303.75 && myBearing < 326.25)
                    return "NW";

                if (myBearing >= 326.25 && myBearing < 348.75)
                    return "NNW";

                return "??";
            }
        }

        public string FixType
        {
            get { return myFixType; }
            set { myFixType = value; }
        }

        public DateTime? GPSTime
        {
            get { return myGPSTime; }
            set { myGPSTime = value; }
        }


        public bool NoPosition
        {
            get { return myNoPosition; }
            set { myNoPosition = value; }
        }

        public string Raw
        {
            get { return myRaw; }
            set { myRaw = value; }
        }

        public double Bearing
        {
            get { return myBearing; }
            set { myBearing = value; }
        }

        public string Id
        {
            get { return myId; }
            set { myId = value; }
        }

        /// <summary>
        /// The arguments come longitude first, then latitude. NoPosition starts as false.
        /// </summary>
        public Location(double longitude, double latitude, int? satellites)
        {
            myLongitude = longitude;
            myLatitude = latitude;
            mySatellites = satellites;
            myNoPosition = false;
        }

        /// <summary>
        /// Read-only; its value comes from the constructor's longitude argument.
        /// </summary>
        public double Longtitude
        {
            get { return myLongitude; }
        }

        public double Latitude
        {
            get { return myLatitude; }
        }

        public int? Satellites
        {
            get { return mySatellites;  }
        }

    }
}
