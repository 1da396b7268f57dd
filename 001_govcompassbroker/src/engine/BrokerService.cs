/*
 * Pairs a name with a BrokerNode; both are plain settable properties with no checks.
 */
namespace gov.compass.broker.engine
{
    internal class BrokerService
    {
        private string myName;

        private BrokerNode myBrokerNode;
        internal BrokerNode BrokerNode
        {
            get { return myBrokerNode; }
            set { myBrokerNode = value; }
        }
        public string Name
        {
            get { return myName; }
            set { myName = value; }
        }
    }
}
