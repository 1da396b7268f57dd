/*
 * Declares three callback types: two take a transport or a connection plus a system name, and one
 * carries a message text with its from and to system names.
 */
namespace gov.compass.broker.Transports
{
   public delegate void TransportSystemConnectionDelegate(BrokerTransport transport, string systemName);
   public delegate void TransportMessageDelegate(string fromSystemName, string toSystemName, string message);
   public delegate void TransportConnectionDelegate(BrokerConnection connection, string systemName);
}
