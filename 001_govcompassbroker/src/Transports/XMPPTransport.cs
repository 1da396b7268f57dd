/*
 * Accepts TCP connections on a loopback port read from the registry, wraps each in an
 * XMPPConnection, and passes its connect, message and disconnect events up through
 * BrokerTransport's events. Start runs Run on a background thread that binds, listens and keeps
 * one asynchronous accept pending at a time; AcceptCallback releases it for the next one.
 * Connections live in myConnections, keyed by lowercased system name, and Send uses that table to
 * route outgoing stanzas. Dispose ends the accept loop, stops every connection and closes the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using gov.compass.broker.Transports;
using System.Net;

using agsXMPP;

namespace gov.compass.broker.Transports
{
    /// <summary>
    /// Listens for XMPP connections, then passes it down
    /// to the Broker.
    /// </summary>
    class XMPPTransport : BrokerTransport
    {
        //Simple thread
        private Thread myMainThread;
        private bool myThreadLoop;
        private Socket myListenSocket;
        /// <summary>
        /// Manual-reset event with two jobs: it holds Run until AcceptCallback fires, so only one
        /// BeginAccept is pending, and Dispose sets it so that Run's waits end at shutdown.
        /// </summary>
        private ManualResetEvent mySocketOpenedEvent;
        private int myPort;
        /// <summary>
        /// The broker's password, from the Password value beside the port; each connection checks
        /// the login digest against it.
        /// </summary>
        private string myPassword;

        public XMPPTransport(BrokerManager brokerManager)
            : base(brokerManager)
        {
            mySocketOpenedEvent = new ManualResetEvent(false);

            //Determine the port to bind to
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\CoMPASS\\Broker");
            // A missing key leaves both oPort and myPassword null instead of throwing here; the
            // null port is reported just below.
            object oPort = key == null ? null : key.GetValue("Port");
            myPassword = key == null ? null : Convert.ToString(key.GetValue("Password"));
            if (key != null) key.Close();

            if (oPort == null)
            {
                myLog.Error("Can not find CoMPASS Broker port.");
                // The exception leaves the constructor, so no transport is created;
                // BrokerManager.Initialize catches it and logs it as an init error.
                throw new ApplicationException("CoMPASS Registry Error");
            }
            // Convert.ToInt32 accepts a numeric or a string registry value, so the text "7000"
            // becomes 7000.
            myPort = Convert.ToInt32(oPort);
        }

        public override void Start()
        {
            myMainThread = new Thread(Run);
            myMainThread.IsBackground = true;
            myMainThread.Start();
        }

        /// <summary>
        /// Runs the thread to accept new incoming TCP connections
        /// </summary>
        private void Run()
        {
            myThreadLoop = true;
            try
            {
                // Binds to the loopback address only, so only clients on the same machine can
                // connect.
                IPEndPoint localEP = new IPEndPoint(IPAddress.Loopback, myPort);

                myListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                int bindCounter = 0;
                //Sometimes we have problems binding on the first try, so handle that
                myLog.Debug("Starting bind");
                // At most ten attempts, about one second apart; the loop also stops early if
                // Dispose clears myThreadLoop.
                while (bindCounter++ < 10 && myThreadLoop)
                {
                    try
                    {
                        myListenSocket.Bind(localEP);
                        break;
                    }
                    catch (SocketException)
                    {
                        myLog.Debug("Bind error");
                        // Waiting on the event instead of sleeping lets the Set call in Dispose
                        // cut the pause short.
                        mySocketOpenedEvent.WaitOne(1000);
                    }
                }
                myLog.Debug("Socket bound successfully");
                // Allows a backlog of up to 10 connections waiting to be accepted.
                myListenSocket.Listen(10);
                mySocketOpenedEvent.Reset();
                while (myThreadLoop)
                {
                    try
                    {
                        // Reset before each BeginAccept so that the WaitOne below blocks until
                        // this accept's callback sets the event again.
                        mySocketOpenedEvent.Reset();
                        Console.WriteLine("Waiting for a connection...");

                        //Create new connection for the incoming
                        myListenSocket.BeginAccept(
                            new AsyncCallback(AcceptCallback), null);

                        //Wait until we get the connection callback to continue.
                        mySocketOpenedEvent.WaitOne();
                    }
                    catch (Exception ex)
                    {
                        //Woah.
                        myLog.Error("Error in main loop", ex);
                        // The pause after an error keeps a repeating failure from spinning the
                        // loop.
                        Thread.Sleep(1000);
                    }
                }
            }
            catch(Exception ex)
            {
                myLog.Error("Can't start socket loop", ex);
            }
            myLog.Debug("Thread exiting");
        }

        /// <summary>
        /// Callback for an accepted connection.
        /// XMPPConnections watch their own receive operations.
        /// </summary>
        /// <param name="ar"></param>
        public void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                // Setting the event first lets Run post the next BeginAccept while this connection
                // is being set up. After Dispose closes the socket, EndAccept throws and the catch
                // below logs the exception.
                mySocketOpenedEvent.Set();
                Socket clientSocket = myListenSocket.EndAccept(ar);
                XMPPConnection con = new XMPPConnection(clientSocket, myPassword);
                con.OnConnect += (con_OnConnect);
                con.OnMessage += (con_OnMessage);
                con.OnDisconnect += (con_OnDisconnect);
                // Handlers are attached before StartConnection, so events raised once the
                // connection starts reach this transport.
                con.StartConnection();
            }
            catch(Exception ex)
            {
                myLog.Error("Accept failure",ex);
            }
        }


        /// <summary>
        /// Passthrough message from an XMPPConnection
        /// </summary>
        private void con_OnMessage(string fromSystemName, string toSystemName, string message)
        {
            FireOnMessage(fromSystemName, toSystemName, message);
        }

        /// <summary>
        /// Passthrough event for connection events
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="systemName"></param>
        private void con_OnConnect(BrokerConnection connection, string systemName)
        {
            try
            {
                // Keys are lowercased here and in con_OnDisconnect, and BrokerManager receives the
                // lowercased name; Send looks up toSystemName exactly as given, so that name must
                // already be lowercase.
                systemName = systemName.ToLower();
                lock (myConnectionsSyncRoot)
                {

                    //If we are doing the reconnecting thing, we need to allow
                    //it to overwrite the existing system
                    if (myConnections.ContainsKey(systemName))
                    {
                        myConnections[systemName] = connection;
                    }
                    else
                    {
                        myConnections.Add(systemName, connection);
                    }
                }
                // Fired outside the lock; on this event BrokerManager replaces any entry with the
                // same name by one that points at this transport.
                FireOnSystemConnect(systemName);
            }
            catch (Exception ex)
            {
                myLog.Error("Connect error", ex);
            }
        }

        /// <summary>
        /// Passthrough for disconnect events
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="systemName"></param>
        private void con_OnDisconnect(BrokerConnection connection, string systemName)
        {
            try
            {
                systemName = systemName.ToLower();
                lock (myConnectionsSyncRoot)
                {
                    if (myConnections.ContainsKey(systemName))
                    {
                        // The close of a connection that a reconnect replaced leaves the newer one.
                        if (myConnections[systemName] != connection) return;
                        myConnections.Remove(systemName);
                    }
                    else
                    {
                        myLog.Error("Received close from a non-existent system");
                    }
                }
                // Reached when the closing connection was the current entry or when no entry
                // existed; a stale close has already returned above without notifying
                // BrokerManager, so the system stays registered.
                FireOnSystemDisconnect(systemName);
            }
            catch(Exception ex)
            {
                myLog.Error(ex);
            }
        }

        #region overrides
        /// <summary>
        /// BrokerManager calls this with a name from its mySystems table. The lock covers only the
        /// lookup, so con.Send runs without holding myConnectionsSyncRoot.
        /// </summary>
        public override void Send(string fromSystemName, string toSystemName, string message)
        {
            XMPPConnection con = null;
            lock (myConnectionsSyncRoot)
            {
                // An unknown name throws, and BrokerManager's send loops catch and log the
                // exception for that entry.
                if (!myConnections.ContainsKey(toSystemName))
                {
                    //Boom.
                    throw new ApplicationException("System not found");
                }
                con = (XMPPConnection)myConnections[toSystemName];
            }
            // Each address is built as name + COMPASS_BROKER_DOMAIN_AT + "/app", so for a
            // toSystemName of "billing" the to address begins with "billing@" and ends with
            // "/app".
            agsXMPP.protocol.client.Message m = new agsXMPP.protocol.client.Message(
                new Jid(toSystemName + BrokerManager.COMPASS_BROKER_DOMAIN_AT + "/app"),
                new Jid(fromSystemName + BrokerManager.COMPASS_BROKER_DOMAIN_AT + "/app"),message);
            // Sets the stanza's content from message as XML, replacing the body passed to the
            // constructor.
            m.InnerXml = message;
            con.Send(m.ToString());
        }

        /// <summary>
        /// Clearing myThreadLoop and setting the event let Run leave its accept loop. Connections
        /// are stopped one at a time, and a failure in one is logged so the rest still stop.
        /// </summary>
        public override void Dispose()
        {
            myThreadLoop = false;
            mySocketOpenedEvent.Set();
            if (myConnections != null)
            {
                lock (myConnectionsSyncRoot)
                {
                    foreach (KeyValuePair<string, BrokerConnection> kv in myConnections)
                    {
                        try
                        {
                            kv.Value.Stop();

                        }
                        catch (Exception ex)
                        {
                            myLog.Error("Error stopping connection", ex);
                        }
                    }
                }
            }
            myLog.Debug("Shutting down listener");
            // Closing the listener ends any pending accept; its callback then fails in EndAccept
            // and logs the error.
            myListenSocket.Close();
        }

        #endregion
    }
}
