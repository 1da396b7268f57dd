/*
 * Records which transport reaches a connected system; BrokerManager keeps one per system name in
 * mySystems and sends through its BrokerTransport.
 */
using gov.compass.broker.Transports;
using System.Net.Sockets;

namespace gov.compass.broker
{
    internal class SystemInfo
    {
        private string myName;
        private BrokerTransport myBrokerTransport;

        public string Name {
            get { return myName; }
            set { myName = value; }
        }

        public BrokerTransport BrokerTransport
        {
            get { return myBrokerTransport; }
            set { myBrokerTransport = value; }
        }

       
    }
}
