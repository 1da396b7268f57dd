namespace gov.compass.broker.Transports
{
    /// <summary>
    /// Abstract class that encapsulates a specific "connection"
    /// to a bunch of other systems.
    /// 
    /// The BrokerTransport wil know how to start a particular
    /// connection
    /// </summary>
    public abstract class BrokerConnection
    {
        protected static readonly log4net.ILog myLog= log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        #region fire event
        public event TransportConnectionDelegate OnConnect;
        protected void FireOnConnect()
        {
            // Passes the system name set by the subclass; it is null until the subclass assigns
            // it.
            if (OnConnect != null) OnConnect(this, mySystemName);
        }

        public event TransportConnectionDelegate OnDisconnect;
        protected void FireOnDisconnect()
        {
            if (OnDisconnect != null) OnDisconnect(this, mySystemName);
        }

        public event TransportMessageDelegate OnMessage;
        /// <summary>
        /// The sender name is this connection's own system name, not a value supplied by the
        /// caller.
        /// </summary>
        protected void FireOnMessage(string toSystemName, string message)
        {
            if (OnMessage != null) OnMessage(mySystemName, toSystemName, message);
        }
        #endregion

        #region fields

        protected string mySystemName;
        protected string mySystemPassword;
        #endregion

        /// <summary>
        /// Called from transport Dispose; exceptions are caught and logged there per connection.
        /// </summary>
        public abstract void Stop();

        protected BrokerConnection()
        {
           
        }
    }
}
