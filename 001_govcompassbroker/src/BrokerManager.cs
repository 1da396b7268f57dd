using System;
using System.Collections.Generic;

using gov.compass.broker.Transports;
using gov.compass.broker.engine;
using System.Threading;
using System.Diagnostics;
using gov.compass.broker.updater;

namespace gov.compass.broker
{
    /// <summary>
    /// This is the main object for the Message Broker.  This will be run 
    /// from the service.
    /// </summary>
    public class BrokerManager
    {
        /// <summary>
        /// Maximum queue of messages waiting for processing.
        /// </summary>
        private const int MAX_MESSAGE_QUEUE = 30;
        /// <summary>
        /// Messages addressed to this name are handed to the broker engine instead of being
        /// forwarded to a connected system.
        /// </summary>
        private const string BROKER_SYSTEM_NAME = "broker";
        /// <summary>
        /// Messages addressed to this name are answered by the manager itself; only info queries
        /// get a reply, anything else is consumed silently.
        /// </summary>
        private const string MANAGER_SYSTEM_NAME = "manager";
        /// <summary>
        /// Static singleton instance
        /// </summary>
        private static BrokerManager myBrokerManager;

        /// <summary>
        /// A list of the available transports.
        /// </summary>
        private List<BrokerTransport> myTransports;

        /// <summary>
        /// A list of all systems and their connections.
        /// </summary>
        private Dictionary<string, SystemInfo> mySystems;

        /// <summary>
        /// Processing queue.
        /// </summary>
        private Queue<TransportMessage> myMessageQueue;

        /// <summary>
        /// Used for communication with main thread.
        /// </summary>
        private AutoResetEvent myQueueEvent;

        /// <summary>
        /// Handles the message broker post and query
        /// </summary>
        private gov.compass.broker.engine.BrokerEngine myBrokerEngine;

        /// <summary>
        /// The thread that processes messages in the queue.
        /// </summary>
        private Thread myQueueThread;

        /// <summary>
        /// Does the thread continue to execute?
        /// </summary>
        private bool myQueueThreadLoop;

        /// <summary>
        /// Guards writes to mySystems and the forwarding loops; reads such as ContainsKey run
        /// without taking it.
        /// </summary>
        protected object mySystemsSyncRoot = new object();
        /// <summary>
        /// Guards Enqueue and Dequeue only; the Count checks around them are read outside the lock.
        /// </summary>
        private object myMessageQueueSyncRoot = new object();
        /// <summary>
        /// Polled once a second by the console run in Program; nothing here sets it.
        /// </summary>
        public bool stopme = false;
        public static string EXEDirectory
	    {
	      get 
	      { 
            // Takes the directory of the main module so log4net.xml and version.dat are found
            // beside the executable, whatever the working directory of the service is.
            string s=System.Reflection.Assembly.GetExecutingAssembly().
    GetModules()[0].FullyQualifiedName;
            s = System.IO.Path.GetDirectoryName(s);
            return s;
	      }
	      
	    }

        /// <summary>
        /// Protected so callers go through GetInstance; construction starts the queue thread, the
        /// transports and the updater.
        /// </summary>
        protected BrokerManager()
        {
            Initialize();
        }

        /// <summary>
        /// Order matters: logging first so later failures can be logged, and the queue, system map
        /// and event exist before the transports start raising events into them. Any exception is
        /// logged and swallowed, so the instance may come back partly built.
        /// </summary>
        private void Initialize()
        {
            try
            {
                //Setup logging
                SetupLogging();

                myLog.Debug("Initializing broker manager");
                
                //Create the engine
                myBrokerEngine = new BrokerEngine(this);

                //Allows us to stay in sync with the main thread.
                myQueueEvent = new AutoResetEvent(true);

                //Create a hashmap of the systems.
                mySystems = new Dictionary<string, SystemInfo>();
                
                //Create an array for holding messages to be processed.
                myMessageQueue = new Queue<TransportMessage>();

                //Start the internal work thread.
                StartQueueThread();

                //Start all registered transports.
                StartTransports();

                //Start the auto update thread.
                UpdateManager.GetInstance();
                
                myLog.Debug("Finished initialize");
            }
            catch (Exception ex)
            {
                myLog.Error("Init error:" + ex); 
                
            }
        }

        /// <summary>
        /// A background thread, so it never keeps the process alive on its own.
        /// </summary>
        private void StartQueueThread()
        {
            myQueueThread = new Thread(Run);
            myQueueThread.IsBackground = true;
            myQueueThread.Start();
        }

        private void SetupLogging()
        {
            // With no log4net.xml beside the executable, logging falls back to the console
            // defaults; with one, edits to the file are picked up while running.
            string fn = EXEDirectory + "\\log4net.xml";
            if (!System.IO.File.Exists(fn))
            {
                log4net.Config.BasicConfigurator.Configure();
                return;
            }

            log4net.Config.XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(fn));
        }
        /// <summary>
        /// Starts the transports.
        /// </summary>
        private void StartTransports()
        {
            // Rebuilt on each start; Shutdown sets this list to null afterwards.
            myTransports = new List<BrokerTransport>();

            //Right now, we just load the xmpp transport.
            XMPPTransport xport = new XMPPTransport(this);
            // Handlers are attached before Start so no connection or message raised by the
            // listener thread is missed.
            xport.OnSystemConnection += brokerTransport_OnSystemConnection;
            xport.OnSystemDisconnect += brokerTransport_OnSystemDisconnect;
            xport.OnMessage += (brokerTransport_OnMessage);
            myTransports.Add(xport);
            xport.Start();
            
        }
        /// <summary>
        /// Thread handler for processing messages coming from
        /// the transports.
        /// </summary>
        private void Run()
        {
            // Set here rather than in StartQueueThread, so a Shutdown that clears it before this
            // thread first runs would be overwritten.
            myQueueThreadLoop = true;
            TransportMessage tm=null;
            while (myQueueThreadLoop)
            {
                try
                {
                    // Peeks at Count outside the lock; only this thread dequeues, so a non-zero
                    // count cannot drop to zero before Dequeue.
                    if (myMessageQueue.Count > 0)
                    {
                        lock (myMessageQueueSyncRoot)
                        {
                            tm = myMessageQueue.Dequeue();
                        }
                        myLog.Debug("Processing message from:" + tm.FromSystemName);

                        ProcessMessage(tm);
                        // Cleared so the loop does not hold the last message between passes.
                        tm = null;
                    }
                    
                    //If there are more messages, don't sit and wait.
                    if (myMessageQueue.Count>0) continue;



                }
                catch(Exception ex)
                {
                    // A failing message is logged and dropped; the pause keeps a repeating failure
                    // from flooding the log.
                    myLog.Error("Error in queue thread",ex);
                    //We've got a problem.
                    Thread.Sleep(500);
                }
                // Wakes on a new message or after 800 ms at most, so a stop request is noticed
                // within that time even without a Set.
                myQueueEvent.WaitOne(800);
            }
            myLog.Debug("Thread exiting");
        }

        /// <summary>
        /// Process a message from a broker transport.
        /// This is what actually does the work.
        /// </summary>
        /// <param name="transportMessage"></param>
        private void ProcessMessage(TransportMessage transportMessage)
        {
            /*
             * If this is a message to the broker, it has
             * to go to the broker engine.
             * 
             * Otherwise, let's just send it to the connection.
             */

           
            //
            //If this is a message to the broker itself
            //this is processed by the broker engine
            //

            try
            {
                // Names are compared exactly and case-sensitively; the transport lowercases names
                // on connect, so these constants must stay lowercase.
                if (transportMessage.ToSystemName == BROKER_SYSTEM_NAME)
                {
                    myBrokerEngine.AddToQueue(transportMessage);
                    return;
                }

                if (transportMessage.ToSystemName == MANAGER_SYSTEM_NAME)
                {
                    ProcessMessageToManager(transportMessage);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged and falls through to the forwarding loop below.
                myLog.Error("Error sending to broker engine", ex);
            }
            //
            //Everything else goes to a system.
            //
            lock (mySystemsSyncRoot)
            foreach (KeyValuePair<string, SystemInfo> kv in mySystems)
            {
                try
                {
                    if (kv.Key == transportMessage.ToSystemName)
                    {
                        //We have a potential connection.
                        //Since we don't encapsulte the information
                        //of the originator system, once we re-find it
                        //we can re-create the message.
                        kv.Value.BrokerTransport.Send(transportMessage.FromSystemName, kv.Key, transportMessage.Message);
                        // Only the first matching system is tried; a send failure is logged and
                        // the scan continues, but no other key can match.
                        return;
                    }

                }
                catch(Exception ex)
                {
                    myLog.Error("Error sending message",ex);
                   
                    //log error
                    //and continue.
                }
             
            }

            // Reached when no connected system has the target name or its send threw.
            myLog.Debug("Message dropped:" + transportMessage.FromSystemName + " " + transportMessage.ToSystemName);
        }
        private void ProcessMessageToManager(TransportMessage transportMessage)
        {
            myLog.Debug("Recieved message for Manager");
            try
            {
                // Plain substring test on the raw message text, not an XML parse; the tag text
                // must match what clients send exactly.
                if (transportMessage.Message.IndexOf("<ComapssInfoQuery") > -1)
                {
                    string response = GetInfoMessage();
                    myLog.Debug("Sending info:" + response);
                    // The reply is sent from the manager name back to the asker, so From and To
                    // are swapped.
                    Send(transportMessage.ToSystemName, transportMessage.FromSystemName, response);
                }

            }
            catch (Exception ex)
            {
                myLog.Error("Error processing manage message",ex);
            }
        }

        /// <summary>
        /// Reports the assembly version, which can differ from the version.dat value the updater
        /// compares against.
        /// </summary>
        private string GetInfoMessage()
        {
            string version=this.GetType().Assembly.GetName().Version.ToString();
            string info = "<CompassInfo><Version>"+version+"</Version></CompassInfo>";
            return info;
        }
        /// <summary>
        /// Simple wrapper to send a message to a system.
        /// </summary>
        /// <param name="from"></param>
        /// <param name="toSystem"></param>
        /// <param name="message"></param>
        public void Send(string from,string toSystem,string message)
        {
            lock (mySystemsSyncRoot)
            foreach (KeyValuePair<string, SystemInfo> kv in mySystems)
            {
                try
                {
                    if (kv.Key == toSystem)
                    {
                        //We have a potential connection.
                        //Since we don't encapsulte the information
                        //of the originator system, once we re-find it
                        //we can re-create the message.
                        kv.Value.BrokerTransport.Send(from, kv.Key, message);
                        return;
                    }

                }
                catch (Exception ex)
                {
                    myLog.Error("Error sending message", ex);

                    //log error
                    //and continue.
                }

            }
        }

        /// <summary>
        /// Event handler for incoming messages from
        /// a transport
        /// </summary>
        /// <param name="fromSystemName"></param>
        /// <param name="message"></param>
        private void brokerTransport_OnMessage(string fromSystemName, string toSystemName, string message)
        {

            TransportMessage transportMessage = new TransportMessage();

            transportMessage.FromSystemName = fromSystemName;
            transportMessage.ToSystemName = toSystemName;
            transportMessage.Message = message;

            //Make sure we aren't overloading our queue.
            if (myMessageQueue.Count > MAX_MESSAGE_QUEUE)
            {
                myLog.Error("Message queue full.  Dropping message");
                return;
            }

            lock (myMessageQueueSyncRoot)
            {
                myMessageQueue.Enqueue(transportMessage);
            }
            // Wakes the queue thread at once instead of waiting out its 800 ms timeout.
            myQueueEvent.Set();
        }

        /// <summary>
        /// Event handler for systems that come online
        /// </summary>
        /// <param name="systemName"></param>
        private void brokerTransport_OnSystemConnection(BrokerTransport transport, string systemName)
        {
            //Since we log in via resource where the resource
            //is the system name.
            myLog.Debug("Connected:" + systemName);
            // A reconnect under the same name replaces the old entry, so the newest transport
            // wins.
            if (mySystems.ContainsKey(systemName))
            {
                myLog.Debug("Purging from system list:" + systemName);
                lock (mySystemsSyncRoot)
                {
                    mySystems.Remove(systemName);
                }
            }

            myLog.Debug("Adding system:" + systemName);
            SystemInfo systemInfo = new SystemInfo();
            systemInfo.Name = systemName;
            systemInfo.BrokerTransport = transport;
            // Remove and Add take the lock separately, so another thread can add the same name in
            // between and make Add throw.
            lock (mySystemsSyncRoot)
            {
                mySystems.Add(systemName, systemInfo);
            }
        }

        /// <summary>
        /// Event handler for dying systems
        /// </summary>
        /// <param name="systemName"></param>
        private void brokerTransport_OnSystemDisconnect(BrokerTransport transport, string systemName)
        {
            myLog.Debug("Disconnecting:" + systemName);
            // Engine state for the system is cleared only when it was known here.
            if (mySystems.ContainsKey(systemName))
            {
                myLog.Debug("Purging from system list:" + systemName);
                lock (mySystemsSyncRoot)
                {
                    mySystems.Remove(systemName);
                }
                myBrokerEngine.RemoveSystem(systemName);
            }
            else
            {
                myLog.Error("Received disconnect from nonexistent system");
            }
        }

        /// <summary>
        /// Not thread-safe: two first callers at once could each build an instance and start two
        /// sets of threads and listeners.
        /// </summary>
        public static BrokerManager GetInstance()
        {
            if (myBrokerManager == null) myBrokerManager = new BrokerManager();
            return myBrokerManager;
        }
        /// <summary>
        /// Shuts down the broker manager gracefully.
        /// NOTE: does not fire any notifcation messages that the broker has
        /// been shut down.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                myLog.Info("Shutting down");
                // The queue thread stops after its current pass; the Set wakes it so it does not
                // wait out the 800 ms timeout. No join, so Shutdown returns before it exits.
                myQueueThreadLoop = false;
                myQueueEvent.Set();
                foreach (BrokerTransport transport in myTransports)
                {
                    transport.Dispose();
                }
                myTransports.Clear();
                // Nulled after disposal, so Shutdown cannot be called twice without throwing in
                // the foreach, which the catch only logs.
                myTransports = null;

                myBrokerEngine.Dispose();

                UpdateManager.GetInstance().Dispose();

                myLog.Info("Shutting down complete");
            }
            catch (Exception ex)
            {
                myLog.Error("Error shutting down", ex);
                
            }
        }


        /// <summary>
        /// Logger named after the declaring type, found by reflection so the line can be copied
        /// between classes unchanged.
        /// </summary>
        static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        public static readonly string COMPASS_BROKER_DOMAIN="broker.compass.gov";
        /// <summary>
        /// Appended to system names to build the bare JIDs used when sending.
        /// </summary>
        public static readonly string COMPASS_BROKER_DOMAIN_AT = "@" + COMPASS_BROKER_DOMAIN;
    }
}
