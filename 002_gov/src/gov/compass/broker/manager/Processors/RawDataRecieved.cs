/*
 * Delegate type for handlers that receive raw text data from a sender.
 */
namespace gov.compass.broker.manager.Processors
{
    public delegate void RawDataRecieved(object sender, string data);
} 
