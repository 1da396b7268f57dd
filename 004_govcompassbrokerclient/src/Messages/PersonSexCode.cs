/*
 * Lists the three single-letter person sex codes, declared without any XML mapping attributes.
 */
namespace gov.compass.broker.client.Messages
{
    public enum PersonSexCode
    {
        U, F, M
    }
}
