using System.IO;

namespace gov.compass.broker.client
{
    /// <summary>
    /// XML templates that ship inside the library as embedded resources.
    /// </summary>
    internal static class Templates
    {
        /// <summary>
        /// A whole BrokerMessage with a LicenseQuery payload, holding every element that
        /// DriversLicense fills and reads.
        /// </summary>
        internal static string LicenseQuery
        {
            get
            {
                using (Stream stream = typeof(Templates).Assembly.GetManifestResourceStream("LicenseQuery.xml"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
