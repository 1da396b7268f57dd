namespace gov.compass.broker.client.Messages
{
    /// <summary>
    /// A postal address; the state is its NCIC code.
    /// </summary>
    public class Address
    {
        public string Street1;
        public string Street2;
        public string City;
        public IdentificationJurisdictionNCICLSTACode State;
        public string Country;
        public string PostalCode;
    }
}
