using NLog;
using System;
using System.Globalization;

namespace org.fentetix.cmcf.gis.gps
{
	/// <summary>
	/// Turns a block of NMEA text into one Location, preferring a GGA fix over RMC.
	/// </summary>
	internal class NMEAConverter
	{
		private static readonly Logger myLog = LogManager.GetCurrentClassLogger();

		#region conversion

		/// <summary>
		/// Returns null for null or empty input. Otherwise always returns a Location; NoPosition
		/// marks one with no usable fix, and Raw always holds the input text.
		/// </summary>
		public static Location convertNMEA(string nmeaOutput)
		{
			//first convert to a string
			if (nmeaOutput == null || nmeaOutput == "")
				return null;

			//split
			string[] lines = nmeaOutput.Split('$');

			//we want to spin thru the lines and get the data
            Location noPoint = new Location(0, 0, null);
            // Splitting on '$' leaves each sentence without its leading '$', so the StartsWith
            // checks below have no prefix.
            noPoint.Raw = nmeaOutput;
            noPoint.NoPosition = true;
            
			//GPGGA
			Location ggaLocation = null;
			//GPRMC
			Location rmcLocation = null;
			for (int i = 0; i < lines.Length; i++)
			{
				try
				{
					if (lines[i].StartsWith("GPGGA"))
					{
                        Location myLocation = parseGGALine(lines[i]);
                        if (myLocation != null)
						{
							// The first GGA line that parses ends the scan, so RMC lines after it
							// are never read.
							ggaLocation = myLocation;
							//best location of the ones returned
							break;
						}

                        // A GGA line too short to parse or without a fix becomes a NoPosition
                        // placeholder; a later GGA line can still replace it.
                        ggaLocation = new Location(0, 0, null);
                        ggaLocation.NoPosition = true;
                    }
					
					if (lines[i].StartsWith("GPRMC"))
					{
						Location myLocation = parseRMCLine(lines[i]);
						if (myLocation != null)
						{
							rmcLocation = myLocation;
						}
						else
						{
                            rmcLocation = new Location(0, 0, null);
                            rmcLocation.NoPosition = true;
                        }
					}

				}
				catch (Exception ex)
				{
					// One bad line is logged and skipped; the other lines are still used.
					myLog.Warn("Error processing NMEA line", ex);
				}
			}
			

			//Prioritize
			if (ggaLocation != null && !(ggaLocation.NoPosition))
			{
				// GGA is used only when it has a position; otherwise RMC is used even when RMC is
				// itself a NoPosition placeholder.
				noPoint = ggaLocation;
                noPoint.Raw = nmeaOutput;
            }
			else if(rmcLocation != null)
			{
				noPoint = rmcLocation;
                noPoint.Raw = nmeaOutput;
            }            

			return noPoint;
		}
		#endregion conversion

		#region utility

		/// <summary>
		/// Parses a GGA sentence; returns null when it has 7 fields or fewer or its quality is 0 (no
		/// fix). Elevation is in feet when the units field is "M".
		/// </summary>
		protected static Location parseGGALine(string line)
		{
			//example: $GPGGA,232412.00,3845.43789,N,09512.59416,W,2,07,3.79,236.4,M,-22.7,M,,0000*71
			//example2: $GPGGA,153808.00,4534.75315,N,12259.55753,W,1,03,17.3,40.8,M,,,,*0D

            string[] info = line.Split(',');
            // Field 7 (satellites) is the highest index needed before building the point; indexes
            // 9 and 10 are read inside a try.
            if (info.Length > 7 && info[6] != "0")
            {
                //parse lat and long
                string lat = info[2];
                string latH = info[3];
                string lon = info[4];
                string lonH = info[5];
                //satellites
                string satellites = info[7];

                //make these floats as well
                float latitude = parseLatitude(lat, latH);
                float longitude = parseLongitude(lon, lonH);

                //fix type
                string nemaFixType = info[6];
                string fixType;
                // Maps the GGA quality digit to a short name; anything unknown gives a null fix
                // type (0, no fix, returns null above).
                switch (nemaFixType)
                {
                    case "1":
                        fixType = "sps";
                        break;
                    case "2":
                        fixType = "dgps";
                        break;
                    case "3":
                        fixType = "pps";
                        break;
                    case "4":
                        fixType = "rtk";
                        break;
                    case "5":
                        fixType = "frtk";
                        break;
                    case "6":
                        fixType = "est";
                        break;
                    case "7":
                        fixType = "manual";
                        break;
                    case "8":
                        fixType = "sim";
                        break;
                    default:
                        fixType = null;
                        break;
                }

                //elevation
                double elevation = 0;
                try
                {

                    // An elevation that fails to parse is 0, not an error.
                    bool success = double.TryParse(info[9], NumberStyles.Float, CultureInfo.InvariantCulture, out elevation);
                    if (!success)
                        elevation = 0;

					//Convert to Feet from meters. 
					string units = info[10];

					// Metres to feet: 236.4 M gives about 775.6.
					if (units == "M")
						elevation = elevation * 3.2808399;

                }
                catch
                {
                }
                DateTime gpsTime;
                // Format "hh" is 12-hour, so hours 13 to 23 fail here and the fallback below
                // builds the time.
                bool isValid = DateTime.TryParseExact(info[1], "hhmmss", new CultureInfo("en-US"),
                System.Globalization.DateTimeStyles.None, out gpsTime);

                //The code above doesn't work on our GPS device as of 12/29/2011.  Maybe because our version of the
                //GPS doesn't have the microseconds.
                if (!isValid)
                {
                    DateTime today = DateTime.Today;
                    // Uses today's local date with the hhmmss digits; the date is not taken from
                    // the sentence. "232412.00" gives 23:24:12.
                    gpsTime = new DateTime(today.Year, DateTime.Today.Month, DateTime.Today.Day,
                        Int32.Parse(info[1].Substring(0 , 2)), Int32.Parse(info[1].Substring(2, 2)), Int32.Parse(info[1].Substring(4, 2)));
                }

				// Throws on an empty satellites field; the caller logs it and skips the line.
				int s = Int32.Parse(satellites);

                Location point = new Location(longitude, latitude, s);
                point.Elevation = elevation;
                point.FixType = fixType;
                point.GPSTime = gpsTime;

                return point;
            }

			return null;
		}

		/// <summary>
		/// Parses an RMC sentence for position, time, speed and bearing; returns null when it has 7
		/// fields or fewer or its status is not A (void).
		/// </summary>
		protected static Location parseRMCLine(string line)
		{
			//Example:
			//$GPRMC, 161229.487,    A,   3723.2475, N, 12158.3416, W,  0.13, 309.62, 120598,       ,     *10
            string[] info = line.Split(',');
            // Only 8 fields are checked but info[8] is read below; a shorter line throws and is
            // skipped by the caller.
            if (info.Length > 7 && info[2] == "A")
            {

                //parse lat and long
                string lat = info[3];
                string latH = info[4];
                string lon = info[5];
                string lonH = info[6];

                //make these floats as well
                float latitude = parseLatitude(lat, latH);
                float longitude = parseLongitude(lon, lonH);

                Location point = new Location(longitude, latitude, null);

                DateTime gpsTime = DateTime.MinValue;
                bool isValid = DateTime.TryParseExact(info[1], "hhmmss", new CultureInfo("en-US"),
                DateTimeStyles.None, out gpsTime);

                //The code above doesn't work on our GPS device as of 12/29/2011.  Maybe because our version of the
                //GPS doesn't have the microseconds.
                if (!isValid)
                {
                    DateTime today = DateTime.Today;
                    gpsTime = new DateTime(today.Year, DateTime.Today.Month, DateTime.Today.Day,
                        Int32.Parse(info[1].Substring(0, 2)), Int32.Parse(info[1].Substring(2, 2)), Int32.Parse(info[1].Substring(4, 2)));
                }

                point.GPSTime = gpsTime;

                if (info[7] != null && info[7].Trim() != "")
                {
                    // Knots to miles per hour: 0.13 knots is about 0.15 mph.
                    double speed = (double.Parse(info[7], CultureInfo.InvariantCulture) * 1.15077945);
                    point.Speed = speed;
                }

                if (info[8] != null && info[8].Trim() != "")
                {
                    point.Bearing = double.Parse(info[8], CultureInfo.InvariantCulture);
                }

				return point;
            }

			return null;
		}

		/// <summary>
		/// Converts DDmm.mmmm to signed decimal degrees; returns 0 when the field is too short or
		/// the hemisphere is not one character. 3845.43789,N gives 38 + 45.43789/60, about 38.7573.
		/// </summary>
		protected static float parseLatitude(string nemaLatitude, string direction)
		{
            float latitude = 0f;
			//DDmm.mmmm where DD is 0-90 deg, mm.mmmm is 0-60 minutes
            if (nemaLatitude.Length > 3 && direction.Length == 1)
            {
                String deg = nemaLatitude.Substring(0, 2);
                String min = nemaLatitude.Substring(2);

                int degree = Int32.Parse(deg);
                float minute = (float.Parse(min, CultureInfo.InvariantCulture) / 60);

                if (direction.Equals("S"))
                {
                    latitude = -(degree + minute);
                }
                else
                {
                    latitude = degree + minute;
                }
            }
            return latitude;
		}

		/// <summary>
		/// Converts DDDmm.mmmm to signed decimal degrees; West is negative. 09512.59416,W gives
		/// -(95 + 12.59416/60), about -95.2099.
		/// </summary>
		protected static float parseLongitude(string nemaLongitude, string direction)
		{
            float longitude = 0f;

			//DDDmm.mmmm where DDD is 0-180, mm.mmmm is 0-60 minutes
			if (nemaLongitude.Length > 3 && direction.Length == 1)
			{
				// The first three characters are degrees, so the leading zero must be present or
				// the split is off by one.
				String deg = nemaLongitude.Substring(0, 3);
				String min = nemaLongitude.Substring(3);

				int degree = Int32.Parse(deg);
                float minute = (float.Parse(min, CultureInfo.InvariantCulture) / 60);

                if (direction.Equals("W"))
                {
					//Westerly is alwayes negative
                    longitude = -(degree + minute);
                }
                else
                {
                    longitude = degree + minute;
                }
            }

            return longitude;
		}



		#endregion utility

	}
}
