/*
 * Converts a driver's license record to and from an XML message that uses NIEM namespaces.
 * Serialize loads a fixed template, finds each element by a namespace-qualified XPath and
 * overwrites its text with the matching field. Deserialize reads the same paths from any message
 * string into a new instance. Both take their prefixes from GetNamespaceManager, so a path means
 * the same element in each direction. Serialize needs every nested object set and every element
 * present in the template, while Deserialize leaves most missing elements at field defaults.
 */
using System;
using System.Xml;

namespace gov.compass.broker.client.Messages
{
    /// <summary>
    /// Identifies where a message came from; both strings map to the ns5 Metadata block, which
    /// Deserialize requires to be present.
    /// </summary>
    public class Metadata
    {
        public string SourceSystemName;
        public string CoMPASSID;

    }


    /// <summary>
    /// One license record held as public fields; each field maps to one template element, and
    /// string fields pass through as text with no checks or conversion.
    /// </summary>
    public class DriversLicense : BrokerMessage
    {
        /// <summary>
        /// Must be set before Serialize, which reads both of its strings without a null check.
        /// </summary>
        public Metadata Metadata;
        public DriverName DriverName;
        /// <summary>
        /// Written under PersonAlternateName, which, unlike PersonName, also carries a full-name
        /// element.
        /// </summary>
        public DriverAlternateName DriverAlternateName;
        /// <summary>
        /// Only the date part travels, as year-month-day joined by hyphens, so any time of day is
        /// lost on a round trip.
        /// </summary>
        public DateTime PersonBirthdate;
        /// <summary>
        /// free text: where the person was born
        /// </summary>
        public string PersonBirthLocation;
        public string PersonOrganDonorCode;
        public string PersonEyeColorCode;
        public string PersonHairColorCode;
        /// <summary>
        /// Sent as the enum member's name and read back with Enum.Parse, so incoming text must name
        /// a member or give a number.
        /// </summary>
        public PersonRaceCode PersonRaceCode;
        public PersonSexCode PersonSexCode;
        public string PersonWeightDescriptionText;
        /// <summary>
        /// Goes into the WeightUnitCode child of PersonWeightMeasure, not into a separate quantity
        /// element.
        /// </summary>
        public string PersonWeightMeasure;
        public string PersonHeightDescriptionText;
        /// <summary>
        /// Goes into the LengthUnitCode child of PersonHeightMeasure.
        /// </summary>
        public string PersonHeightMeasure;
        public string PersonMedicalDescriptionText;
        public string PersonSSNIdentification;
        public string PersonResidentCode;

        /// <summary>
        /// Holds the permit fields and also the ns7 extension fields that both methods handle last.
        /// </summary>
        public LicenseInformation LicenseInformation;

        /// <summary>
        /// Street1 and Street2 map to the first and second StreetFullText elements in document
        /// order.
        /// </summary>
        public Address Address;

        /// <summary>
        /// Binds fixed prefixes to namespace URIs for XPath. Matching is by URI, so a message may
        /// use its own prefixes. The paths here use only ns5, ns7 and ns9. The manager is built on
        /// the document's name table so query names and document names share one table.
        /// </summary>
        private XmlNamespaceManager GetNamespaceManager(XmlNameTable table)
        {
            XmlNamespaceManager answer = new XmlNamespaceManager(table);
            answer.AddNamespace("ns1", @"http://niem.gov/niem/appinfo/2.0");
            answer.AddNamespace("ns2", @"http://niem.gov/niem/proxy/xsd/2.0");
            answer.AddNamespace("ns3", @"http://niem.gov/niem/fips_6-4/2.0");
            answer.AddNamespace("ns4", @"http://niem.gov/niem/structures/2.0");
            answer.AddNamespace("ns5", @"http://niem.gov/niem/nga/2.0");
            answer.AddNamespace("ns6", @"http://niem.gov/niem/fips_5-2/2.0");
            answer.AddNamespace("ns7", @"http://compass.gov/barcodes/driverslicense/1");
            answer.AddNamespace("ns8", @"http://niem.gov/niem/fbi/2.0");
            answer.AddNamespace("ns9", @"http://niem.gov/niem/niem-core/2.0");
            answer.AddNamespace("xsi", @"http://www.w3.org/2001/XMLSchema-instance");
            return answer;
        }

        /// <summary>
        /// Fills a fresh copy of the template and returns its markup. SelectSingleNode returns null
        /// when the template lacks an element, and no nested object is null-checked, so a missing
        /// element or an unset Metadata, name, LicenseInformation or Address throws
        /// NullReferenceException.
        /// </summary>
        public override string Serialize()
        {
            XmlDocument doc = new XmlDocument();
            // Loading the template on each call gives every message its own document, so nothing
            // carries over between calls.
            doc.LoadXml(Templates.LicenseQuery);
            XmlNamespaceManager nsMgr = this.GetNamespaceManager(doc.NameTable);

            //Metadata data
            XmlNode node = doc.SelectSingleNode("//ns5:Metadata/ns5:SourceSystemName", nsMgr);
            node.InnerText = this.Metadata.SourceSystemName;
            node = doc.SelectSingleNode("//ns5:Metadata/ns5:CoMPASSID", nsMgr);
            node.InnerText = this.Metadata.CoMPASSID;

            //this person's alternative name
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonNamePrefixText", nsMgr);
            node.InnerText = this.DriverAlternateName.PersonNamePrefix; 
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonGivenName", nsMgr);
            node.InnerText = this.DriverAlternateName.PersonGivenName; 
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonMiddleName", nsMgr);
            node.InnerText = this.DriverAlternateName.PersonMiddleName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonSurName", nsMgr);
            node.InnerText = this.DriverAlternateName.PersonSurName; 
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonNameSuffixTest", nsMgr);
            // The path must match the template's element name exactly, PersonNameSuffixTest
            // included; a lookup that finds nothing leaves node null and this assignment throws.
            node.InnerText = this.DriverAlternateName.PersonNameSuffix; 
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonFullName", nsMgr);
            node.InnerText = this.DriverAlternateName.PersonFullName;

            //persons birth info
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonBirthDate/ns9:Date", nsMgr);
            // The custom format keeps the value date-only; Deserialize reads the same form back
            // with DateTime.Parse.
            node.InnerText = this.PersonBirthdate.ToString("yyyy-MM-dd");
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonBirthLocation/ns9:LocationAddress/ns9:AddressFullText", nsMgr);
            // Birth location goes into a free-text LocationAddress element, so it never matches
            // the //ns9:Address paths used for the structured address below.
            node.InnerText = this.PersonBirthLocation;

            //persons organ donor info
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonOrganDonorCode", nsMgr);
            node.InnerText = this.PersonOrganDonorCode;

            //persons physical data
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonEyeColorCode", nsMgr);
            node.InnerText = this.PersonEyeColorCode;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHairColorCode", nsMgr);
            node.InnerText = this.PersonHairColorCode;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightDescriptionText", nsMgr);
            node.InnerText = this.PersonHeightDescriptionText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightMeasure/ns9:LengthUnitCode", nsMgr);
            node.InnerText = this.PersonHeightMeasure;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonMedicalDescriptionText", nsMgr);
            node.InnerText = this.PersonMedicalDescriptionText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightMeasure/ns9:LengthUnitCode", nsMgr);
            node.InnerText = this.PersonHeightMeasure;

            //persons name
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonNamePrefixText", nsMgr);
            node.InnerText = this.DriverName.PersonNamePrefix;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonGivenName", nsMgr);
            node.InnerText = this.DriverName.PersonGivenName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonMiddleName", nsMgr);
            node.InnerText = this.DriverName.PersonMiddleName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonSurName", nsMgr);
            node.InnerText = this.DriverName.PersonSurName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonNameSuffixTest", nsMgr);
            node.InnerText = this.DriverName.PersonNameSuffix;

            //persons race
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonRaceCode", nsMgr);
            // Enum ToString gives the member name, which is the form Deserialize parses back.
            node.InnerText = this.PersonRaceCode.ToString();

            //is person resident in this state
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonResidentCode", nsMgr);
            node.InnerText = this.PersonResidentCode;

            //persons gender
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonSexCode", nsMgr);
            node.InnerText = this.PersonSexCode.ToString();

            //persons social security info
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonSSNIdentification/ns9:IdentificationID", nsMgr);
            node.InnerText = this.PersonSSNIdentification;

            //persons weight info
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonWeightDescriptionText", nsMgr);
            node.InnerText = this.PersonWeightDescriptionText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonWeightMeasure/ns9:WeightUnitCode", nsMgr);
            node.InnerText = this.PersonWeightMeasure;

            //persons license info
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseIdentification/ns9:IdentificationID", nsMgr);
            node.InnerText = this.LicenseInformation.LicenseNumber;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseEndorsementCode", nsMgr);
            node.InnerText = this.LicenseInformation.EndorsementCode;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseEndorsementText", nsMgr);
            node.InnerText = this.LicenseInformation.EndorsementText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseExpirationDate/ns9:Date", nsMgr);
            node.InnerText = this.LicenseInformation.ExpirationDate.ToString("yyyy-MM-dd");
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseIssueDate/ns9:Date", nsMgr);
            node.InnerText = this.LicenseInformation.IssueDate.ToString("yyyy-MM-dd");
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseRestriction/ns9:DrivingRestrictionCode", nsMgr);
            node.InnerText = this.LicenseInformation.Restrictions;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseRestriction/ns9:DrivingRestrictionDescriptionText", nsMgr);
            node.InnerText = this.LicenseInformation.RestrictionDescription;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermitQuantity", nsMgr);
            // Written in decimal; Deserialize reads it back with int.Parse.
            node.InnerText = this.LicenseInformation.PermitQuantity.ToString();

            //persons address
            XmlNodeList list = doc.SelectNodes("//ns9:Address/ns9:StructuredAddress/ns9:LocationStreet/ns9:StreetFullText", nsMgr);
            // The template must hold at least two StreetFullText elements; XmlNodeList.Item
            // returns null past the end, so a shorter list throws here.
            list.Item(0).InnerText = this.Address.Street1;
            list.Item(1).InnerText = this.Address.Street2;
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationCityName", nsMgr);
            node.InnerText = this.Address.City;
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationStateNCICLISCode", nsMgr);
            node.InnerText = this.Address.State.ToString();
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationCountryName", nsMgr);
            node.InnerText = this.Address.Country;
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationPostalCode", nsMgr);
            node.InnerText = this.Address.PostalCode;

            //create the extension data
            node = doc.SelectSingleNode("//ns7:CommercialVehicleCodes", nsMgr);
            // Every lookup begins with //, so it searches the whole document and takes the first
            // match in document order.
            node.InnerText = this.LicenseInformation.CommercialVehicleCodes;
            node = doc.SelectSingleNode("//ns7:WeightRange", nsMgr);
            node.InnerText = this.LicenseInformation.WeightRange;
            node = doc.SelectSingleNode("//ns7:DocumentDiscriminator", nsMgr);
            node.InnerText = this.LicenseInformation.DocumentDiscriminator;
            node = doc.SelectSingleNode("//ns7:AuditInformation", nsMgr);
            node.InnerText = this.LicenseInformation.AuditInformation;
            node = doc.SelectSingleNode("//ns7:InventoryControlNumber", nsMgr);
            node.InnerText = this.LicenseInformation.InventoryControlNumber;
            node = doc.SelectSingleNode("//ns7:FamilyNameTruncation", nsMgr);
            node.InnerText = this.LicenseInformation.FamilyNameTruncation;
            node = doc.SelectSingleNode("//ns7:FirstNameTruncation", nsMgr);
            node.InnerText = this.LicenseInformation.FirstNameTruncation;
            node = doc.SelectSingleNode("//ns7:MiddleNameTruncation", nsMgr);
            node.InnerText = this.LicenseInformation.MiddleNameTruncation;
            node = doc.SelectSingleNode("//ns7:ComplianceType", nsMgr);
            node.InnerText = this.LicenseInformation.ComplianceType;
            node = doc.SelectSingleNode("//ns7:CardRevisionDate/ns9:Date", nsMgr);
            // The date sits in an ns9 Date child under an ns7 element, so the path mixes the two
            // prefixes.
            node.InnerText = this.LicenseInformation.CardRevisionDate.ToString("yyyy-MM-dd");
            node = doc.SelectSingleNode("//ns7:HazmatEndorsementExpirationDate/ns9:Date", nsMgr);
            node.InnerText = this.LicenseInformation.HazmatEndorsementExpirationDate.ToString("yyyy-MM-dd");
            node = doc.SelectSingleNode("//ns7:LimitedDureationDocumentIndicator", nsMgr);
            // Deserialize uses the same element name, LimitedDureationDocumentIndicator, so a
            // change must be made in both places and in the template.
            node.InnerText = this.LicenseInformation.LimitedDurationDocumentIndicator;
            node = doc.SelectSingleNode("//ns7:AAMVAVersionNumber", nsMgr);
            node.InnerText = this.LicenseInformation.AAMVAVersionNumber;
            node = doc.SelectSingleNode("//ns7:Under21", nsMgr);
            // bool.ToString writes True or False, which bool.Parse accepts back.
            node.InnerText = this.LicenseInformation.Under21.ToString();
            node = doc.SelectSingleNode("//ns7:Under18", nsMgr);
            node.InnerText = this.LicenseInformation.Under18.ToString();
            node = doc.SelectSingleNode("//ns7:VehicleClassCode", nsMgr);
            node.InnerText = this.LicenseInformation.VehicleClassCode;
            node = doc.SelectSingleNode("//ns7:VehicleClassDescription", nsMgr);
            node.InnerText = this.LicenseInformation.VehicleClassDescription;

            //return the message
            return doc.InnerXml;
        }

        /// <summary>
        /// Builds a new instance from message text; LoadXml throws XmlException on malformed XML.
        /// The two Metadata lookups are not null-checked, so a message without them throws
        /// NullReferenceException. Any other missing element leaves its field at its default: null,
        /// zero, false or the zero enum value. An element that is present but empty still reaches
        /// the parsers, so an empty date, number, boolean or enum throws.
        /// </summary>
        public static DriversLicense Deserialize(string message)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(message);
            DriversLicense driverslicense = new DriversLicense();
            // GetNamespaceManager is an instance method, so it is called on the instance this
            // method returns.
            XmlNamespaceManager nsMgr = driverslicense.GetNamespaceManager(doc.NameTable);


            // Each nested object is created before its fields are read, even when none of its
            // elements exist, so the result has no null nested objects.
            driverslicense.Metadata = new Metadata();
            //MetaData
            XmlNode node = doc.SelectSingleNode("//ns5:Metadata/ns5:SourceSystemName", nsMgr);
            driverslicense.Metadata.SourceSystemName = node.InnerText;
            node = doc.SelectSingleNode("//ns5:Metadata/ns5:CoMPASSID", nsMgr);
            driverslicense.Metadata.CoMPASSID = node.InnerText;

            //alternate name
            driverslicense.DriverAlternateName = new DriverAlternateName();
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonNamePrefixText", nsMgr);
            // Each optional element follows this pattern: a null node leaves the field untouched,
            // which on a new instance means its default.
            if (node != null) driverslicense.DriverAlternateName.PersonNamePrefix = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonGivenName", nsMgr);
            if (node != null) driverslicense.DriverAlternateName.PersonGivenName = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonMiddleName", nsMgr);
            if (node != null) driverslicense.DriverAlternateName.PersonMiddleName = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonSurName", nsMgr);
            if (node != null) driverslicense.DriverAlternateName.PersonSurName = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonNameSuffixTest", nsMgr);
            if (node != null) driverslicense.DriverAlternateName.PersonNameSuffix = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonFullName", nsMgr);
            if (node != null) driverslicense.DriverAlternateName.PersonFullName = node.InnerText;

            //persons birthday
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonBirthDate/ns9:Date", nsMgr);
            // DateTime.Parse accepts the hyphenated year-month-day form Serialize writes; empty or
            // malformed text throws FormatException.
            if (node != null) driverslicense.PersonBirthdate = DateTime.Parse(node.InnerText);
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonBirthLocation/ns9:LocationAddress/ns9:AddressFullText", nsMgr);
            if (node != null) driverslicense.PersonBirthLocation = node.InnerText;

            //person organ donor info
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonOrganDonorCode", nsMgr);
            if (node != null) driverslicense.PersonOrganDonorCode = node.InnerText;

            //persons physical description
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonEyeColorCode", nsMgr);
            if (node != null) driverslicense.PersonEyeColorCode = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHairColorCode", nsMgr);
            if (node != null) driverslicense.PersonHairColorCode = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightDescriptionText", nsMgr);
            if (node != null) driverslicense.PersonHeightDescriptionText = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightMeasure/ns9:LengthUnitCode", nsMgr);
            if (node != null) driverslicense.PersonHeightMeasure = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonMedicalDescriptionText", nsMgr);
            if (node != null) driverslicense.PersonMedicalDescriptionText = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightMeasure/ns9:LengthUnitCode", nsMgr);
            if (node != null) driverslicense.PersonHeightMeasure = node.InnerText;

            //persons name
            driverslicense.DriverName = new DriverName();
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonNamePrefixText", nsMgr);
            if (node != null) driverslicense.DriverName.PersonNamePrefix = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonGivenName", nsMgr);
            if (node != null) driverslicense.DriverName.PersonGivenName = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonMiddleName", nsMgr);
            if (node != null) driverslicense.DriverName.PersonMiddleName = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonSurName", nsMgr);
            if (node != null) driverslicense.DriverName.PersonSurName = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonNameSuffixTest", nsMgr);
            if (node != null) driverslicense.DriverName.PersonNameSuffix = node.InnerText;

            //persons race
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonRaceCode", nsMgr);
            // Enum.Parse is case-sensitive here and throws ArgumentException for a name that
            // matches no member; numeric text is accepted even when no member has that value.
            if (node != null) driverslicense.PersonRaceCode = (PersonRaceCode)Enum.Parse(typeof(PersonRaceCode), node.InnerText);
            //resident of this state
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonResidentCode", nsMgr);
            if (node != null) driverslicense.PersonResidentCode = node.InnerText;
            //persons gender
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonSexCode", nsMgr);
            if (node != null) driverslicense.PersonSexCode = (PersonSexCode)Enum.Parse(typeof(PersonSexCode), node.InnerText);
            //persons social security number
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonSSNIdentification/ns9:IdentificationID", nsMgr);
            if (node != null) driverslicense.PersonSSNIdentification = node.InnerText;
            //persons weight
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonWeightDescriptionText", nsMgr);
            if (node != null) driverslicense.PersonWeightDescriptionText = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonWeightMeasure/ns9:WeightUnitCode", nsMgr);
            if (node != null) driverslicense.PersonWeightMeasure = node.InnerText;

            //persons license data
            driverslicense.LicenseInformation = new LicenseInformation();
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseIdentification/ns9:IdentificationID", nsMgr);
            if (node != null) driverslicense.LicenseInformation.LicenseNumber = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseEndorsementCode", nsMgr);
            if (node != null) driverslicense.LicenseInformation.EndorsementCode = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseEndorsementText", nsMgr);
            if (node != null) driverslicense.LicenseInformation.EndorsementText = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseExpirationDate/ns9:Date", nsMgr);

            if (node != null) driverslicense.LicenseInformation.ExpirationDate = DateTime.Parse(node.InnerText);
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseIssueDate/ns9:Date", nsMgr);
            if (node != null) driverslicense.LicenseInformation.IssueDate = DateTime.Parse(node.InnerText);
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseRestriction/ns9:DrivingRestrictionCode", nsMgr);
            if (node != null) driverslicense.LicenseInformation.Restrictions = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseRestriction/ns9:DrivingRestrictionDescriptionText", nsMgr);
            if (node != null) driverslicense.LicenseInformation.RestrictionDescription = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePermitQuantity", nsMgr);
            // int.Parse throws FormatException on empty or non-numeric text and OverflowException
            // beyond the Int32 range.
            if (node != null) driverslicense.LicenseInformation.PermitQuantity = int.Parse(node.InnerText);

            //persons address
            driverslicense.Address = new Address();
            XmlNodeList list = doc.SelectNodes("//ns9:Address/ns9:StructuredAddress/ns9:LocationStreet/ns9:StreetFullText", nsMgr);
            // Unlike Serialize, the street list is bounds-checked: zero, one or two entries fill
            // that many of Street1 and Street2, and any further entries are ignored.
            if (list.Count > 0) driverslicense.Address.Street1 = list.Item(0).InnerText;
            if (list.Count > 1) driverslicense.Address.Street2 = list.Item(1).InnerText;
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationCityName", nsMgr);
            if (node != null) driverslicense.Address.City = node.InnerText;
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationStateNCICLISCode", nsMgr);
            if (node != null) driverslicense.Address.State = (IdentificationJurisdictionNCICLSTACode)Enum.Parse(typeof(IdentificationJurisdictionNCICLSTACode), node.InnerText);
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationCountryName", nsMgr);
            if (node != null) driverslicense.Address.Country = node.InnerText;
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationPostalCode", nsMgr);
            if (node != null) driverslicense.Address.PostalCode = node.InnerText;

            //get the extension data
            node = doc.SelectSingleNode("//ns7:CommercialVehicleCodes", nsMgr);
            // The ns7 fields go into the LicenseInformation created for the permit block, so this
            // block must stay after that allocation.
            if (node != null) driverslicense.LicenseInformation.CommercialVehicleCodes = node.InnerText;
            node = doc.SelectSingleNode("//ns7:WeightRange", nsMgr);
            if (node != null) driverslicense.LicenseInformation.WeightRange = node.InnerText;
            node = doc.SelectSingleNode("//ns7:DocumentDiscriminator", nsMgr);
            if (node != null) driverslicense.LicenseInformation.DocumentDiscriminator = node.InnerText;
            node = doc.SelectSingleNode("//ns7:AuditInformation", nsMgr);
            if (node != null) driverslicense.LicenseInformation.AuditInformation = node.InnerText;
            node = doc.SelectSingleNode("//ns7:InventoryControlNumber", nsMgr);
            if (node != null) driverslicense.LicenseInformation.InventoryControlNumber = node.InnerText;
            node = doc.SelectSingleNode("//ns7:FamilyNameTruncation", nsMgr);
            if (node != null) driverslicense.LicenseInformation.FamilyNameTruncation = node.InnerText;
            node = doc.SelectSingleNode("//ns7:FirstNameTruncation", nsMgr);
            if (node != null) driverslicense.LicenseInformation.FirstNameTruncation = node.InnerText;
            node = doc.SelectSingleNode("//ns7:MiddleNameTruncation", nsMgr);
            if (node != null) driverslicense.LicenseInformation.MiddleNameTruncation = node.InnerText;
            node = doc.SelectSingleNode("//ns7:ComplianceType", nsMgr);
            if (node != null) driverslicense.LicenseInformation.ComplianceType = node.InnerText;
            node = doc.SelectSingleNode("//ns7:CardRevisionDate/ns9:Date", nsMgr);
            if (node != null) driverslicense.LicenseInformation.CardRevisionDate = DateTime.Parse(node.InnerText);
            node = doc.SelectSingleNode("//ns7:HazmatEndorsementExpirationDate/ns9:Date", nsMgr);
            if (node != null) driverslicense.LicenseInformation.HazmatEndorsementExpirationDate = DateTime.Parse(node.InnerText);
            node = doc.SelectSingleNode("//ns7:LimitedDureationDocumentIndicator", nsMgr);
            if (node != null) driverslicense.LicenseInformation.LimitedDurationDocumentIndicator = node.InnerText;
            node = doc.SelectSingleNode("//ns7:AAMVAVersionNumber", nsMgr);
            if (node != null) driverslicense.LicenseInformation.AAMVAVersionNumber = node.InnerText;
            node = doc.SelectSingleNode("//ns7:Under21", nsMgr);
            // bool.Parse accepts true or false in any case with surrounding whitespace and throws
            // FormatException on any other text.
            if (node != null) driverslicense.LicenseInformation.Under21 = bool.Parse(node.InnerText);
            node = doc.SelectSingleNode("//ns7:Under18", nsMgr);
            if (node != null) driverslicense.LicenseInformation.Under18 = bool.Parse(node.InnerText);
            node = doc.SelectSingleNode("//ns7:VehicleClassCode", nsMgr);
            if (node != null) driverslicense.LicenseInformation.VehicleClassCode = node.InnerText;
            node = doc.SelectSingleNode("//ns7:VehicleClassDescription", nsMgr);
            if (node != null) driverslicense.LicenseInformation.VehicleClassDescription = node.InnerText;

            return driverslicense;
        }
    }
}
