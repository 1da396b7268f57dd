namespace gov.compass.broker.client.Messages
{
    /// <summary>
    /// The parts of a driver's name.
    /// </summary>
    public class DriverName
    {
        public string PersonNamePrefix;
        public string PersonGivenName;
        public string PersonMiddleName;
        public string PersonSurName;
        public string PersonNameSuffix;
        public string PersonFullName;
    }

    /// <summary>
    /// Another name the driver is known by, with the same parts.
    /// </summary>
    public class DriverAlternateName : DriverName
    {
    }
}
