/*
 * Event payload for one GPS reading: position, elevation, speed, bearing, fix type, satellite
 * count and GPS time, all as plain settable properties. Program's console handler reads latitude,
 * longitude, speed and bearing from it. Speed is nullable, so a missing speed is kept apart from
 * zero. Bearing and FixType are strings here, while Location holds the bearing as a double.
 */
using System;
using System.IO.Ports;


namespace gov.compass.broker.manager
{
    public class GPSDataReceivedEventArgs : EventArgs
    {
        // Variables
        private double myLatitude;
        private double myLongitude;
        private double myElevation;
        private string myBearing;
        private string myFixType;
        private double? mySpeed;
        private DateTime myGPSTime;
        private int mySatellites;

        // Properties
        public double? Speed
        {
            get { return mySpeed; }
            set { mySpeed = value; }
        }

        public double Latitude
        {
            get { return myLatitude; }
            set { myLatitude = value; }
        }

        public double Longitude
        {
            get { return myLongitude; }
            set { myLongitude = value; }
        }

        public double Elevation
        {
            get { return myElevation; }
            set { myElevation = value; }
        }

        public string Bearing
        {
            get { return myBearing; }
            set { myBearing = value; }
        }

        public int Satellites
        {
            get { return mySatellites; }
            set { mySatellites = value; }
        }

        public string FixType
        {
            get { return myFixType; }
            set { myFixType = value; }
        }

        public DateTime GPSTime
        {
            get { return myGPSTime; }
            set { myGPSTime = value; }
        }


        /// <summary>
        /// Takes no arguments, so every value starts at its default (0, null or DateTime.MinValue)
        /// until the raiser fills the properties in.
        /// </summary>
        public GPSDataReceivedEventArgs()
        {

        }
    }
}
