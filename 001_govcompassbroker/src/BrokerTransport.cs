using System;
using System.Collections.Generic;

using gov.compass.broker.Transports;

namespace gov.compass.broker
{
    /// <summary>
    /// All transports extend this.
    /// When they start, they should create the necessary
    /// threads to handle incoming messages.
    /// 
    /// When connections occur on ports (like XMPP) or
    /// queues hold connecitons, they should pass that
    /// connection down to the Broker.
    ///
    /// Then the Broker will do all queueing and handling
    /// of messages.
    /// </summary>
    public abstract class BrokerTransport : IDisposable
    {
        /// <summary>
        /// Stored but not used by any member here.
        /// </summary>
        private BrokerManager myBrokerManager;
        /// <summary>
        /// Keyed by system name; subclasses lock myConnectionsSyncRoot when changing it.
        /// </summary>
        protected Dictionary<string, BrokerConnection> myConnections;
        protected object myConnectionsSyncRoot = new object();
        protected static readonly log4net.ILog myLog= log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        public abstract void Start();
        public abstract void Send(string fromSystemName, string toSystemName, string message);
        public abstract void Dispose();
        
        public BrokerTransport(BrokerManager brokerManager)
        {
            myBrokerManager = brokerManager;
            myConnections = new Dictionary<string, BrokerConnection>();
        }

        /// <summary>
        /// Called when a system fires up, so that
        /// any handlers that care about a system coming online
        /// can be notified.
        /// </summary>
        public event TransportSystemConnectionDelegate OnSystemConnection;
        /// <summary>
        /// Snapshots nothing: the null check and the call read the event field twice, so a handler
        /// removed in between could cause a null call.
        /// </summary>
        protected void FireOnSystemConnect(string systemName)
        {
            if (OnSystemConnection != null) OnSystemConnection(this, systemName);
        }

        /// <summary>
        /// Called when a system goes away voluntarily.
        /// </summary>
        public event TransportSystemConnectionDelegate OnSystemDisconnect;
        protected void FireOnSystemDisconnect(string systemName)
        {
            if (OnSystemDisconnect != null) OnSystemDisconnect(this, systemName);
        }

        /// <summary>
        /// Called when a system (or the broker itself)
        /// sends a message
        /// </summary>
        public event TransportMessageDelegate OnMessage;
        /// <summary>
        /// Argument order is from, to, message; handlers rely on that order.
        /// </summary>
        protected void FireOnMessage(string fromSystemName, string toSystemName, string message)
        {
            if (OnMessage != null) OnMessage(fromSystemName, toSystemName, message);
        }
    }
}
