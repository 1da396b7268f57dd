/*
 * Holds a node name and a list of subscription strings, with syncroot exposed so that callers can
 * lock the node while they use its list.
 */
using System.Collections.Generic;
using System.Text;

using Encoder = System.Text.Encoder;


using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using gov.compass.broker.Transports;

namespace gov.compass.broker.engine
{
    internal class BrokerNode
    {
        private string myNodeName;
        private List<string> mySubscriptions;
        public List<string> Subscriptions { get { return mySubscriptions; } }
        public string NodeName { get { return myNodeName; } }

        /// <summary>
        /// Public lock object that callers are expected to take around access to Subscriptions.
        /// </summary>
        public object syncroot = new object();

        public BrokerNode(string name)
        {
            myNodeName = name;
            mySubscriptions = new List<string>();
        }
    }
}
