/*
 * Builds by hand a typed DataSet holding a Person table and a Vehicle table. AddColumns gives
 * every column a type and a non-null default, so a row made by NewRow has a value in each column
 * and the getters of PersonRow and VehicleRow can cast without meeting DBNull. Each table
 * overrides the DataTable factory hooks so that NewRow, Clone and Copy produce its own row and
 * table classes. Values are written through the DataRow string indexer, as clsBarcode does, and
 * read back through the typed properties; column names are plain strings repeated in the column
 * lists, the getters and the parser's maps, so a rename must reach every place.
 */
using System;
using System.Data;

namespace BarcodeParser
{
    /// <summary>
    /// Typed dataset holding the people and vehicles read from scanned barcodes.
    /// </summary>
    public class dsBarcode : DataSet
    {
        /// <summary>
        /// Creates the dataset with empty Person and Vehicle tables.
        /// </summary>
        public dsBarcode()
        {
            // DataSetName becomes the root element name when the dataset is written as XML.
            DataSetName = "dsBarcode";
            // The Person and Vehicle properties find these tables by the names their constructors
            // set; adding another table with either name to this dataset throws a
            // DuplicateNameException.
            Tables.Add(new PersonDataTable());
            Tables.Add(new VehicleDataTable());
        }

        /// <summary>
        /// Looks the table up by name and casts it; the cast holds as long as the table under that
        /// name is the one the constructor added.
        /// </summary>
        public PersonDataTable Person { get { return (PersonDataTable)Tables["Person"]; } }
        public VehicleDataTable Vehicle { get { return (VehicleDataTable)Tables["Vehicle"]; } }

        /// <summary>
        /// Every name gets a new column of the given type with the same default, and DataTable
        /// applies that default to each new row, so a column nobody sets reads back as it: 0 for an
        /// int column, DateTime.MinValue for a date column.
        /// </summary>
        private static void AddColumns(DataTable table, Type type, object defaultValue, params string[] names)
        {
            foreach (string name in names)
            {
                DataColumn column = new DataColumn(name, type);
                column.DefaultValue = defaultValue;
                table.Columns.Add(column);
            }
        }

        /// <summary>
        /// Table of people read from driver's licence and ID card barcodes.
        /// </summary>
        public class PersonDataTable : DataTable
        {
            /// <summary>
            /// Creates an empty Person table with all its columns.
            /// </summary>
            public PersonDataTable()
            {
                // The name under which the dsBarcode.Person property and the DataTable name
                // lookups find this table.
                TableName = "Person";
                // Text columns default to the empty string, so text the barcode lacks reads as ""
                // rather than DBNull.
                AddColumns(this, typeof(string), string.Empty,
                    "CITY", "COUNTRY", "POSTAL_CODE", "STATE", "STREET_1", "STREET_2",
                    "ALIAS_NAME", "ALIAS_FIRST_NAME", "ALIAS_MIDDLE_NAME", "ALIAS_SUFFIX", "ALIAS_LAST_NAME",
                    "FIRST_NAME", "MIDDLE_NAME", "NAME_PREFIX", "NAME_SUFFIX", "LAST_NAME",
                    "AUDIT_INFORMATION", "COMMERCIAL_VEHICLE_CODES", "COMPLIANCE_TYPE", "DOCUMENT_DISCRIMINATOR",
                    "ENDORSEMENT_CODE", "ENDORSEMENT_DESCRIPTION", "INVENTORY_CONTROL_NUMBER", "LICENSE_NUMBER",
                    "LIMITED_DURATION_DOCUMENT_INDICATOR", "RESTRICTION_CODE_DESCRIPTION", "RESTRICTION_CODE",
                    "VEHICLE_CLASS_CODE", "VEHICLE_CLASS_DESCRIPTION", "WEIGHT_RANGE", "PLACE_OF_BIRTH",
                    "EYE_COLOR", "HAIR_COLOR", "HEIGHT", "MEDICAL_INDICATOR", "ORGAN_DONOR", "RACE",
                    "NON_RESIDENT_INDICATOR", "GENDER", "SOCIAL_SECURITY_NUMBER", "WEIGHT");
                // Integers default to 0, which is also what a missing version or duplicate count
                // reads as.
                AddColumns(this, typeof(int), 0, "AAMVA_VERSION_NUMBER", "NUMBER_OF_DUPLICATES");
                // DateTime.MinValue marks a date the barcode did not give or that did not parse,
                // matching what clsBarcode's ReadDate returns.
                AddColumns(this, typeof(DateTime), DateTime.MinValue,
                    "CARD_REVISION_DATE", "EXPIRATION_DATE", "HAZMAT_ENDORSEMENT_EXPIRATION_DATE", "ISSUE_DATE", "DATE_OF_BIRTH");
                // Truncation flags default to a space, which ParsePerson leaves when no truncation
                // element is present.
                AddColumns(this, typeof(char), ' ', "FAMILY_NAME_TRUNCATION", "FIRST_NAME_TRUNCATION", "MIDDLE_NAME_TRUNCATION");
                // Age flags default to false, the same as clsBarcode gives when the age date is
                // missing.
                AddColumns(this, typeof(bool), false, "UNDER_18", "UNDER_21");
            }

            /// <summary>
            /// The number of rows, taken straight from Rows.Count.
            /// </summary>
            public int Count { get { return Rows.Count; } }
            /// <summary>
            /// The cast holds for rows made by NewRow, since those go through NewRowFromBuilder and
            /// are PersonRow instances.
            /// </summary>
            public PersonRow this[int index] { get { return (PersonRow)Rows[index]; } }

            /// <summary>
            /// DataTable calls this when it clones or copies, so Clone and Copy give a
            /// PersonDataTable rather than a plain DataTable.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new PersonDataTable();
            }

            /// <summary>
            /// Reports PersonRow as this table's row class, matching what NewRowFromBuilder
            /// creates.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(PersonRow);
            }

            /// <summary>
            /// DataTable.NewRow calls this, so the row ParsePerson gets from NewRow is a PersonRow
            /// even though it is held as a DataRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new PersonRow(builder);
            }
        }

        /// <summary>
        /// Table of vehicles read from vehicle registration barcodes.
        /// </summary>
        public class VehicleDataTable : DataTable
        {
            /// <summary>
            /// Creates an empty Vehicle table with all its columns.
            /// </summary>
            public VehicleDataTable()
            {
                // The name under which the dsBarcode.Vehicle property finds this table.
                TableName = "Vehicle";
                // All four vehicle columns are text defaulting to the empty string, the value
                // clsBarcode writes for an absent element.
                AddColumns(this, typeof(string), string.Empty, "VIN", "MAKE", "MODEL_YEAR", "PLATE_NUMBER");
            }

            public int Count { get { return Rows.Count; } }
            /// <summary>
            /// The cast holds because every row this table creates comes from NewRowFromBuilder
            /// below.
            /// </summary>
            public VehicleRow this[int index] { get { return (VehicleRow)Rows[index]; } }

            /// <summary>
            /// Lets Clone and Copy return a VehicleDataTable instead of a plain DataTable.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new VehicleDataTable();
            }

            /// <summary>
            /// Reports VehicleRow as the row class, in step with NewRowFromBuilder.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(VehicleRow);
            }

            /// <summary>
            /// Called by DataTable.NewRow, which is how ParseVehicle's row becomes a VehicleRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new VehicleRow(builder);
            }
        }

        /// <summary>
        /// One person, with a read-only typed property per column.
        /// </summary>
        public class PersonRow : DataRow
        {
            /// <summary>
            /// Only a DataTable can supply a DataRowBuilder, so a PersonRow is made through
            /// PersonDataTable.NewRow, not constructed directly.
            /// </summary>
            internal PersonRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Each getter casts the stored value to its column's type; the column defaults keep
            /// DBNull out of new rows, but a caller who stores DBNull makes the cast throw.
            /// </summary>
            public string CITY { get { return (string)this["CITY"]; } }
            public string COUNTRY { get { return (string)this["COUNTRY"]; } }
            public string POSTAL_CODE { get { return (string)this["POSTAL_CODE"]; } }
            public string STATE { get { return (string)this["STATE"]; } }
            public string STREET_1 { get { return (string)this["STREET_1"]; } }
            public string STREET_2 { get { return (string)this["STREET_2"]; } }
            public string ALIAS_NAME { get { return (string)this["ALIAS_NAME"]; } }
            public string ALIAS_FIRST_NAME { get { return (string)this["ALIAS_FIRST_NAME"]; } }
            public string ALIAS_MIDDLE_NAME { get { return (string)this["ALIAS_MIDDLE_NAME"]; } }
            public string ALIAS_SUFFIX { get { return (string)this["ALIAS_SUFFIX"]; } }
            public string ALIAS_LAST_NAME { get { return (string)this["ALIAS_LAST_NAME"]; } }
            public string FIRST_NAME { get { return (string)this["FIRST_NAME"]; } }
            public string MIDDLE_NAME { get { return (string)this["MIDDLE_NAME"]; } }
            public string NAME_PREFIX { get { return (string)this["NAME_PREFIX"]; } }
            public string NAME_SUFFIX { get { return (string)this["NAME_SUFFIX"]; } }
            public string LAST_NAME { get { return (string)this["LAST_NAME"]; } }
            public string AUDIT_INFORMATION { get { return (string)this["AUDIT_INFORMATION"]; } }
            public string COMMERCIAL_VEHICLE_CODES { get { return (string)this["COMMERCIAL_VEHICLE_CODES"]; } }
            public string COMPLIANCE_TYPE { get { return (string)this["COMPLIANCE_TYPE"]; } }
            public string DOCUMENT_DISCRIMINATOR { get { return (string)this["DOCUMENT_DISCRIMINATOR"]; } }
            public string ENDORSEMENT_CODE { get { return (string)this["ENDORSEMENT_CODE"]; } }
            public string ENDORSEMENT_DESCRIPTION { get { return (string)this["ENDORSEMENT_DESCRIPTION"]; } }
            public string INVENTORY_CONTROL_NUMBER { get { return (string)this["INVENTORY_CONTROL_NUMBER"]; } }
            public string LICENSE_NUMBER { get { return (string)this["LICENSE_NUMBER"]; } }
            public string LIMITED_DURATION_DOCUMENT_INDICATOR { get { return (string)this["LIMITED_DURATION_DOCUMENT_INDICATOR"]; } }
            public string RESTRICTION_CODE_DESCRIPTION { get { return (string)this["RESTRICTION_CODE_DESCRIPTION"]; } }
            public string RESTRICTION_CODE { get { return (string)this["RESTRICTION_CODE"]; } }
            public string VEHICLE_CLASS_CODE { get { return (string)this["VEHICLE_CLASS_CODE"]; } }
            public string VEHICLE_CLASS_DESCRIPTION { get { return (string)this["VEHICLE_CLASS_DESCRIPTION"]; } }
            public string WEIGHT_RANGE { get { return (string)this["WEIGHT_RANGE"]; } }
            public string PLACE_OF_BIRTH { get { return (string)this["PLACE_OF_BIRTH"]; } }
            public string EYE_COLOR { get { return (string)this["EYE_COLOR"]; } }
            public string HAIR_COLOR { get { return (string)this["HAIR_COLOR"]; } }
            public string HEIGHT { get { return (string)this["HEIGHT"]; } }
            public string MEDICAL_INDICATOR { get { return (string)this["MEDICAL_INDICATOR"]; } }
            public string ORGAN_DONOR { get { return (string)this["ORGAN_DONOR"]; } }
            public string RACE { get { return (string)this["RACE"]; } }
            public string NON_RESIDENT_INDICATOR { get { return (string)this["NON_RESIDENT_INDICATOR"]; } }
            public string GENDER { get { return (string)this["GENDER"]; } }
            public string SOCIAL_SECURITY_NUMBER { get { return (string)this["SOCIAL_SECURITY_NUMBER"]; } }
            public string WEIGHT { get { return (string)this["WEIGHT"]; } }
            /// <summary>
            /// The int getters give 0 where the barcode had no value.
            /// </summary>
            public int AAMVA_VERSION_NUMBER { get { return (int)this["AAMVA_VERSION_NUMBER"]; } }
            public int NUMBER_OF_DUPLICATES { get { return (int)this["NUMBER_OF_DUPLICATES"]; } }
            /// <summary>
            /// The date getters give DateTime.MinValue for a missing date, so callers compare
            /// against it instead of checking for null.
            /// </summary>
            public DateTime CARD_REVISION_DATE { get { return (DateTime)this["CARD_REVISION_DATE"]; } }
            public DateTime EXPIRATION_DATE { get { return (DateTime)this["EXPIRATION_DATE"]; } }
            public DateTime HAZMAT_ENDORSEMENT_EXPIRATION_DATE { get { return (DateTime)this["HAZMAT_ENDORSEMENT_EXPIRATION_DATE"]; } }
            public DateTime ISSUE_DATE { get { return (DateTime)this["ISSUE_DATE"]; } }
            public DateTime DATE_OF_BIRTH { get { return (DateTime)this["DATE_OF_BIRTH"]; } }
            /// <summary>
            /// The truncation getters give a space where the barcode had no truncation element.
            /// </summary>
            public char FAMILY_NAME_TRUNCATION { get { return (char)this["FAMILY_NAME_TRUNCATION"]; } }
            public char FIRST_NAME_TRUNCATION { get { return (char)this["FIRST_NAME_TRUNCATION"]; } }
            public char MIDDLE_NAME_TRUNCATION { get { return (char)this["MIDDLE_NAME_TRUNCATION"]; } }
            /// <summary>
            /// The flags were computed once against the parse date, so reading them later does not
            /// recompute them.
            /// </summary>
            public bool UNDER_18 { get { return (bool)this["UNDER_18"]; } }
            public bool UNDER_21 { get { return (bool)this["UNDER_21"]; } }
        }

        /// <summary>
        /// One vehicle, with a read-only typed property per column.
        /// </summary>
        public class VehicleRow : DataRow
        {
            /// <summary>
            /// Like PersonRow, a VehicleRow is made only through its table's NewRow.
            /// </summary>
            internal VehicleRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// All four are text and read as an empty string where the barcode lacked the element.
            /// </summary>
            public string VIN { get { return (string)this["VIN"]; } }
            public string MAKE { get { return (string)this["MAKE"]; } }
            public string MODEL_YEAR { get { return (string)this["MODEL_YEAR"]; } }
            public string PLATE_NUMBER { get { return (string)this["PLATE_NUMBER"]; } }
        }
    }
}
