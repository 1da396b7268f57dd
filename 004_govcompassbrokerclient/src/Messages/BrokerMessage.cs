namespace gov.compass.broker.client.Messages
{
    /// <summary>
    /// A message that systems publish through the broker: Serialize gives the whole BrokerMessage
    /// XML, a Metadata header followed by the payload named for its service.
    /// </summary>
    public abstract class BrokerMessage
    {
        public abstract string Serialize();
    }
}
