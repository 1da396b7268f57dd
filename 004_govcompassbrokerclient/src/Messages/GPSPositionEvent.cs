using System;
using System.Xml.Linq;

namespace gov.compass.broker.client.Messages
{
    /// <summary>
    /// Names of a GPS fix's quality, as the NMEA converter gives them.
    /// </summary>
    public enum FixType
    {
        sps, dgps, pps, rtk, frtk, est, manual, sim
    }

    /// <summary>
    /// A position as text.
    /// </summary>
    public class Point
    {
        public string Latitude;
        public string Longitude;
        public string Elevation;
    }

    /// <summary>
    /// One GPS fix, published on the GPS node. Speed and FixType are left out of the XML when
    /// unset.
    /// </summary>
    public class GPSPositionEvent : BrokerMessage
    {
        public DateTime GPSTime;
        public Point Point;
        public string Satellites;
        public string Speed;
        public string Bearing;
        public FixType? FixType;

        public override string Serialize()
        {
            XNamespace ns = "http://compass.gov/broker/1";
            XNamespace nga = "http://niem.gov/niem/nga/2.0";
            XElement message = new XElement(ns + "BrokerMessage",
                new XElement(nga + "Metadata",
                    new XElement(nga + "SourceSystemName", BrokerConnectionManager.GetInstance().SystemName)),
                new XElement(ns + "GPSPositionEvent",
                    new XElement(ns + "GPSTime", GPSTime.ToString("s")),
                    new XElement(ns + "Point",
                        new XElement(ns + "Latitude", Point.Latitude),
                        new XElement(ns + "Longitude", Point.Longitude),
                        new XElement(ns + "Elevation", Point.Elevation)),
                    new XElement(ns + "Satellites", Satellites),
                    Speed == null ? null : new XElement(ns + "Speed", Speed),
                    new XElement(ns + "Bearing", Bearing),
                    FixType == null ? null : new XElement(ns + "FixType", FixType.ToString())));
            return message.ToString(SaveOptions.DisableFormatting);
        }
    }
}
