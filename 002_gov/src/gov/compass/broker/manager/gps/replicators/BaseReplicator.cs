/*
 * Abstract outbound sink: Send forwards a byte block, and Shutdown releases its transport.
 */
namespace gov.compass.broker.manager.gps.replicators
{
    abstract class BaseReplicator
    {
        protected BaseReplicator()
        {
        }

        public abstract void Send(byte[] data);
        public abstract void Shutdown();
    }
}
