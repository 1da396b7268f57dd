/*
 * Turns the text of an AAMVA barcode into a single typed row. ReadElements splits the text into
 * lines, strips any file header and subfile prefix from each and keeps the first value seen for
 * each three-character element id. ParsePerson and ParseVehicle then copy those values into
 * columns through the static id-to-column maps, converting dates, integers, truncation flags and
 * coded values on the way. Every field is static and read-only, so an instance holds no state and
 * nothing has to be called first. Missing or unreadable elements leave blanks or the column
 * defaults instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BarcodeParser
{
    /// <summary>
    /// Parses the text of AAMVA PDF417 barcodes into dsBarcode tables.
    /// </summary>
    public class clsBarcode
    {
        /// <summary>
        /// Matches a header line: leading non-capital characters, "ANSI" or "AAMVA", eight digits,
        /// then lazily up to and including the first two capitals followed by three more, so a line
        /// ending "...DLDAQ123" keeps "DAQ123"; if no such capitals follow, the rest of the line is
        /// consumed and the line yields no element.
        /// </summary>
        private static readonly Regex myHeader = new Regex(@"^[^A-Z]*(?:ANSI ?|AAMVA ?)\d{8}(?:.*?[A-Z]{2}(?=[A-Z]{3})|.*)");
        /// <summary>
        /// Captures the last two of the header's eight digits; for "ANSI 12345608" group 1 is "08",
        /// which ParsePerson stores as 8.
        /// </summary>
        private static readonly Regex myVersion = new Regex(@"(?:ANSI ?|AAMVA ?)\d{6}(\d{2})");
        /// <summary>
        /// Drops a leading DL or ID only when an id starting with D follows, so "DLDAQ123" becomes
        /// "DAQ123" while a line that already starts with an id is untouched.
        /// </summary>
        private static readonly Regex mySubfileType = new Regex(@"^(?:DL|ID)(?=D[A-Z]{2})");
        /// <summary>
        /// The id is a capital followed by two capitals or digits; everything after it on the line
        /// is the value.
        /// </summary>
        private static readonly Regex myElement = new Regex(@"^([A-Z][A-Z0-9]{2})(.*)$");
        /// <summary>
        /// Month-first and year-first orders both parse: "01312000" and "20000131" each give 31
        /// January 2000.
        /// </summary>
        private static readonly string[] myDateFormats = { "MMddyyyy", "yyyyMMdd" };

        /// <summary>
        /// Element id to text column; each value must name a string column of PersonDataTable, or
        /// the row indexer in Fill throws.
        /// </summary>
        private static readonly Dictionary<string, string> myPersonText = new Dictionary<string, string>
        {
            { "DAQ", "LICENSE_NUMBER" }, { "DCS", "LAST_NAME" }, { "DAC", "FIRST_NAME" }, { "DAD", "MIDDLE_NAME" },
            { "DAF", "NAME_PREFIX" }, { "DCU", "NAME_SUFFIX" }, { "DBN", "ALIAS_LAST_NAME" }, { "DBG", "ALIAS_FIRST_NAME" },
            { "DBS", "ALIAS_SUFFIX" }, { "DAG", "STREET_1" }, { "DAH", "STREET_2" }, { "DAI", "CITY" },
            { "DAK", "POSTAL_CODE" }, { "DCG", "COUNTRY" }, { "DAY", "EYE_COLOR" }, { "DAZ", "HAIR_COLOR" },
            { "DAU", "HEIGHT" }, { "DCE", "WEIGHT_RANGE" }, { "DCI", "PLACE_OF_BIRTH" }, { "DCJ", "AUDIT_INFORMATION" },
            { "DCK", "INVENTORY_CONTROL_NUMBER" }, { "DCF", "DOCUMENT_DISCRIMINATOR" }, { "DCA", "VEHICLE_CLASS_CODE" },
            { "DCP", "VEHICLE_CLASS_DESCRIPTION" }, { "DCB", "RESTRICTION_CODE" }, { "DCR", "RESTRICTION_CODE_DESCRIPTION" },
            { "DCD", "ENDORSEMENT_CODE" }, { "DCQ", "ENDORSEMENT_DESCRIPTION" }, { "DCM", "COMMERCIAL_VEHICLE_CODES" },
            { "DDA", "COMPLIANCE_TYPE" }, { "DDD", "LIMITED_DURATION_DOCUMENT_INDICATOR" }, { "DDK", "ORGAN_DONOR" },
            { "DBK", "SOCIAL_SECURITY_NUMBER" }, { "DBI", "NON_RESIDENT_INDICATOR" }
        };

        /// <summary>
        /// Element id to DateTime column, filled through ReadDate.
        /// </summary>
        private static readonly Dictionary<string, string> myPersonDates = new Dictionary<string, string>
        {
            { "DBB", "DATE_OF_BIRTH" }, { "DBA", "EXPIRATION_DATE" }, { "DBD", "ISSUE_DATE" },
            { "DDB", "CARD_REVISION_DATE" }, { "DDC", "HAZMAT_ENDORSEMENT_EXPIRATION_DATE" }
        };

        /// <summary>
        /// Element id to char column, filled with the first character of the value, upper-cased.
        /// </summary>
        private static readonly Dictionary<string, string> myPersonTruncations = new Dictionary<string, string>
        {
            { "DDE", "FAMILY_NAME_TRUNCATION" }, { "DDF", "FIRST_NAME_TRUNCATION" }, { "DDG", "MIDDLE_NAME_TRUNCATION" }
        };

        private static readonly Dictionary<string, string> myVehicleText = new Dictionary<string, string>
        {
            { "VAD", "VIN" }, { "VAK", "MAKE" }, { "VAL", "MODEL_YEAR" }, { "RAM", "PLATE_NUMBER" }
        };

        /// <summary>
        /// Numeric and letter codes both map to M, F or U; any other value becomes U through
        /// ToCode.
        /// </summary>
        private static readonly Dictionary<string, string> mySexCodes = new Dictionary<string, string>
        {
            { "1", "M" }, { "2", "F" }, { "9", "U" }, { "M", "M" }, { "F", "F" }
        };

        private static readonly Dictionary<string, string> myRaceCodes = new Dictionary<string, string>
        {
            { "AI", "I" }, { "AP", "A" }, { "BK", "B" }, { "W", "W" }
        };

        /// <summary>
        /// Parses a driver's licence or ID card barcode into a table holding one Person row.
        /// </summary>
        public dsBarcode.PersonDataTable ParsePerson(string BarcodeData)
        {
            Dictionary<string, string> elements = ReadElements(BarcodeData);
            dsBarcode.PersonDataTable table = new dsBarcode.PersonDataTable();
            DataRow row = table.NewRow();
            // Fill writes every mapped column, so an absent element gives an empty string.
            Fill(row, elements, myPersonText);
            foreach (KeyValuePair<string, string> pair in myPersonDates)
            {
                row[pair.Value] = ReadDate(elements, pair.Key);
            }
            foreach (KeyValuePair<string, string> pair in myPersonTruncations)
            {
                string value = Read(elements, pair.Key);
                // An empty or absent truncation element leaves the column at its default, a space.
                if (value.Length > 0)
                {
                    row[pair.Value] = char.ToUpperInvariant(value[0]);
                }
            }

            // Read from the raw text rather than from elements, because ReadElements strips the
            // header before keeping anything.
            Match version = myVersion.Match(BarcodeData ?? string.Empty);
            if (version.Success)
            {
                row["AAMVA_VERSION_NUMBER"] = int.Parse(version.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            int duplicates;
            // A missing or non-numeric DBF leaves NUMBER_OF_DUPLICATES at its default 0.
            if (int.TryParse(Read(elements, "DBF"), NumberStyles.Integer, CultureInfo.InvariantCulture, out duplicates))
            {
                row["NUMBER_OF_DUPLICATES"] = duplicates;
            }

            row["STATE"] = Read(elements, "DAJ").ToUpperInvariant();
            // DAW wins whenever it is present, even with an empty value; DAX is used only when DAW
            // is absent.
            row["WEIGHT"] = elements.ContainsKey("DAW") ? Read(elements, "DAW") : Read(elements, "DAX");
            // Either part may be missing; with neither, the trim leaves an empty string.
            row["ALIAS_NAME"] = (Read(elements, "DBG") + " " + Read(elements, "DBN")).Trim();
            row["GENDER"] = ToCode(mySexCodes, Read(elements, "DBC"));
            row["RACE"] = ToCode(myRaceCodes, Read(elements, "DCL"));

            // An absent or unreadable date reads as DateTime.MinValue, which makes the flag false;
            // the comparison uses the local date at parse time.
            row["UNDER_18"] = ReadDate(elements, "DDH") > DateTime.Today;
            row["UNDER_21"] = ReadDate(elements, "DDJ") > DateTime.Today;

            table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// Parses a vehicle registration barcode into a table holding one Vehicle row.
        /// </summary>
        public dsBarcode.VehicleDataTable ParseVehicle(string BarcodeData)
        {
            // Only the four ids in myVehicleText are read; every other element is ignored.
            dsBarcode.VehicleDataTable table = new dsBarcode.VehicleDataTable();
            DataRow row = table.NewRow();
            Fill(row, ReadElements(BarcodeData), myVehicleText);
            table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// Null input is treated as empty text and yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadElements(string barcodeData)
        {
            Dictionary<string, string> elements = new Dictionary<string, string>();
            string[] lines = (barcodeData ?? string.Empty).Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            foreach (string rawLine in lines)
            {
                // Trimming lets indented lines match; an empty line left by the split matches no
                // element and is skipped.
                string line = rawLine.Trim();
                Match header = myHeader.Match(line);
                if (header.Success)
                {
                    line = line.Substring(header.Length);
                }
                line = mySubfileType.Replace(line, string.Empty);

                Match element = myElement.Match(line);
                // When an id repeats, the first value is kept and later ones are dropped.
                if (element.Success && !elements.ContainsKey(element.Groups[1].Value))
                {
                    elements.Add(element.Groups[1].Value, element.Groups[2].Value.Trim());
                }
            }
            return elements;
        }

        private static void Fill(DataRow row, Dictionary<string, string> elements, Dictionary<string, string> map)
        {
            foreach (KeyValuePair<string, string> pair in map)
            {
                row[pair.Value] = Read(elements, pair.Key);
            }
        }

        /// <summary>
        /// An absent id reads as an empty string, never null, so callers can use Length or
        /// ToUpperInvariant on the result directly.
        /// </summary>
        private static string Read(Dictionary<string, string> elements, string id)
        {
            string value;
            return elements.TryGetValue(id, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Absent or unparsable values give DateTime.MinValue, the same value the date columns
        /// default to.
        /// </summary>
        private static DateTime ReadDate(Dictionary<string, string> elements, string id)
        {
            DateTime date;
            if (DateTime.TryParseExact(Read(elements, id), myDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Upper-casing makes the lookup case-insensitive; for example "2" gives "F", "m" gives
        /// "M", and an empty or unknown value gives "U".
        /// </summary>
        private static string ToCode(Dictionary<string, string> codes, string value)
        {
            string code;
            return codes.TryGetValue(value.ToUpperInvariant(), out code) ? code : "U";
        }
    }
}
