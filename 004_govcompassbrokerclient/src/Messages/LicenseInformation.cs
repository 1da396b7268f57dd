/*
 * Holds the details of one licence as public fields with no logic of its own, so whatever fills it
 * decides which values are set, and nothing here checks or derives them.
 */
using System;

namespace gov.compass.broker.client.Messages
{
    /// <summary>
    /// The licence itself: its number, classes, endorsements, restrictions, dates and the AAMVA
    /// card details.
    /// </summary>
    public class LicenseInformation
    {
        public string LicenseNumber;
        public string EndorsementCode;
        public string EndorsementText;
        /// <summary>
        /// A date that is never set stays at DateTime.MinValue, because DateTime is a value type;
        /// the same holds for IssueDate, CardRevisionDate and HazmatEndorsementExpirationDate.
        /// </summary>
        public DateTime ExpirationDate;
        public DateTime IssueDate;
        public string Restrictions;
        public string RestrictionDescription;
        public int PermitQuantity;
        public string CommercialVehicleCodes;
        public string WeightRange;
        public string DocumentDiscriminator;
        public string AuditInformation;
        public string InventoryControlNumber;
        public string FamilyNameTruncation;
        public string FirstNameTruncation;
        public string MiddleNameTruncation;
        public string ComplianceType;
        public DateTime CardRevisionDate;
        public DateTime HazmatEndorsementExpirationDate;
        public string LimitedDurationDocumentIndicator;
        public string AAMVAVersionNumber;
        public bool Under21;
        public bool Under18;
        public string VehicleClassCode;
        public string VehicleClassDescription;
    }
}
