/*
 * Routes messages between connected systems through named pubsub nodes. Service definitions are
 * read from services.xml into node and service tables, and every .xsd under the schemas folder is
 * loaded for validation. A background thread drains a queue that AddToQueue fills under a lock.
 * Subscribe and unsubscribe IQs edit a node's subscriber list. A message must wrap a schema-valid
 * BrokerMessage, whose second child names the service; the message is then wrapped in a pubsub
 * event and sent through BrokerManager to every subscriber of that service's node. Failures are
 * answered with error IQs sent from the broker's address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using agsXMPP;
using agsXMPP.Xml.Dom;
using agsXMPP.Xml;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.pubsub;
using System.Threading;
using gov.compass.broker.Transports;

using log4net;


namespace gov.compass.broker.engine
{
    internal class BrokerEngine : IDisposable
    {
        private static readonly ILog myLog =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards enqueue and dequeue between callers of AddToQueue and the queue thread.
        /// </summary>
        private object myMessageQueueSyncRoot = new object();
        const int MAX_MESSAGE_QUEUE = 10;
        /// <summary>
        /// User part of the broker's own address. The broker domain suffix is appended to it to
        /// form the From of every reply.
        /// </summary>
        const string BROKER_FROM_JID = "broker";

        private BrokerManager myBrokerManager;
        private XmlSchemaSet myBrokerXSD;
        /// <summary>
        /// Node name to node. Several services may share one node, because AddNode returns an
        /// existing entry.
        /// </summary>
        private Dictionary<string, BrokerNode> myBrokerNodes;
        /// <summary>
        /// Service type to service. A repeated type in services.xml makes Add throw, and that one
        /// service is logged and skipped.
        /// </summary>
        private Dictionary<string, BrokerService> myBrokerServices;

        private Queue<TransportMessage> myMessageQueue;
        private AutoResetEvent myQueueEvent;
        
        #region AddThreads
        private Thread myQueueThread;
        /// <summary>
        /// Cleared by Dispose; the loop ends after its current pass.
        /// </summary>
        private bool myQueueThreadLoop;
        #endregion

        public bool stopme;

        /// <summary>
        /// Initialize starts the queue thread first; services.xml and the schemas are read
        /// afterwards. A missing services file or schema folder throws out of the constructor,
        /// since only Initialize catches its own errors.
        /// </summary>
        public BrokerEngine(BrokerManager brokerManager)
        {
            myBrokerManager = brokerManager;
            Initialize();
            SetupServices();
            LoadXMLSchemas();
        }

        private void Initialize()
        {
            try
            {
                
                // Created signaled, so the thread's first wait returns at once.
                myQueueEvent = new AutoResetEvent(true);
                
                myMessageQueue = new Queue<TransportMessage>();

                StartQueueThread();
                

            }
            catch (Exception err)
            {
                myLog.Error("Init error:" + err);
            }
        }

        private void LoadXMLSchemas()
        {
            myBrokerXSD = new XmlSchemaSet();
            LoadXMLSchemasFromDirectory(BrokerManager.EXEDirectory + "\\schemas");
        }

        /// <summary>
        /// Loads schemas depth-first: the files in this folder, then each subfolder. XsdValidation
        /// throws on any read event, so one faulty schema stops the loading and escapes the
        /// constructor.
        /// </summary>
        private void LoadXMLSchemasFromDirectory(string directory)
        {

            // First, load all of the xsd files            
            string[] files = Directory.GetFiles(directory);
            foreach (string file in files)
            {
                if (Path.GetExtension(file).ToLower() == ".xsd")
                {
                    myLog.Debug("Loading schema:" + directory + "\\" + file);
                    FileStream fs = new FileStream(file, FileMode.Open);
                    myBrokerXSD.Add(XmlSchema.Read(fs, new ValidationEventHandler(XsdValidation)));                    
                    fs.Close();
                }
            }
            // Second, recursively call myself with any sub-directories
            string[] directories = Directory.GetDirectories(directory);
            foreach (string subDirectory in directories)
            {
                LoadXMLSchemasFromDirectory(subDirectory);
            }
        }

        private void SetupServices()
        {
            // First, empty out any existing services
            myBrokerNodes = new Dictionary<string,BrokerNode>();
            myBrokerServices = new Dictionary<string, BrokerService>();

            // Second, open the XML services file.
            XmlDocument doc = new XmlDocument();            
            doc.Load(BrokerManager.EXEDirectory + "\\services.xml");

            // iterate over the services/service nodes
            for (int i = 0; i < doc.ChildNodes[doc.ChildNodes.Count - 1].ChildNodes.Count; i++)
            {
                // Each pass reads service[i+1], because XPath indexes start at 1. For a root
                // holding three service elements, the passes read service[1] to service[3]. A
                // missing node or type element throws here; it is logged, and the other services
                // still load.
                try
                {
                    string nodeName = doc.SelectSingleNode("/services/service[" + (i + 1).ToString() + "]/node").InnerText;
                    string servType = doc.SelectSingleNode("/services/service[" + (i + 1).ToString() + "]/type").InnerText;
                    BrokerNode newNode = AddNode(nodeName);
                    AddService(newNode, servType);
                }
                catch (Exception err)
                {
                    myLog.Error("Error configuring service", err);
                }
            }
        }

        private void AddService(BrokerNode brokerNode, string type)
        {
            myLog.Debug("Adding Service:" + type + " Node:" + brokerNode.NodeName);
            BrokerService bs = new BrokerService();
            bs.BrokerNode = brokerNode;
            bs.Name = type;
            myBrokerServices.Add(type, bs);            
        }

        /// <summary>
        /// Returns the existing node when the name repeats, so services naming the same node share
        /// one subscriber list.
        /// </summary>
        private BrokerNode AddNode(string nodeName)
        {
            if (myBrokerNodes.ContainsKey(nodeName))
            {
                return myBrokerNodes[nodeName];
            }
            else
            {
                BrokerNode bn = new BrokerNode(nodeName);
                myBrokerNodes.Add(bn.NodeName, bn);
                return bn;
            }
        }

        /// <summary>
        /// Drops the system from every node's subscriber list, locking each node in turn.
        /// </summary>
        public void RemoveSystem(string systemName)
        {
            foreach (KeyValuePair<string,BrokerNode> bn in myBrokerNodes)
            {
                lock (bn.Value.syncroot)
                {
                    if (bn.Value.Subscriptions.Contains(systemName))
                    {
                        bn.Value.Subscriptions.Remove(systemName);
                    }
                }
            }
        }


        /// <summary>
        /// Enqueues under the lock and signals the event, so a waiting queue thread wakes without
        /// waiting out its timeout.
        /// </summary>
        public void AddToQueue(TransportMessage transportMessage)
        {
            lock (myMessageQueueSyncRoot)
            {
                myMessageQueue.Enqueue(transportMessage);
                myQueueEvent.Set();
            }
        }

        private void StartQueueThread()
        {
            myQueueThread = new Thread(Run);
            myQueueThread.IsBackground = true;
            myQueueThread.Start();
        }

        /// <summary>
        /// Each pass handles at most one message. If more remain, the wait is skipped. Otherwise
        /// the thread waits up to 800 ms or until signaled, so a Dispose is seen within about that
        /// time. After an exception it sleeps 500 ms before the wait.
        /// </summary>
        private void Run()
        {
            myQueueThreadLoop = true;
            TransportMessage transportMessage = null;
            while (myQueueThreadLoop )
            {

                try
                {
                    if (myMessageQueue.Count > 0)
                    {
                        lock (myMessageQueueSyncRoot)
                        {
                            transportMessage = myMessageQueue.Dequeue();
                        }


                        // Process the message                            
                        myLog.Debug("Engine processing message from:" + transportMessage.FromSystemName);

                        ProcessMessage(transportMessage);
                        transportMessage = null;
                    }

                    if (myMessageQueue.Count > 0)
                    {
                        continue;
                    }

                }
                catch (Exception err)
                {
                    myLog.Error("Error in queue thread", err);
                    Thread.Sleep(500);	// sleep 500ms when an exception occurs..
                }

                // if we have no more messages, wait until something signals us that we have a new one in the queue
                myQueueEvent.WaitOne(800);
            }

            myLog.Debug("Thread exiting");
        }

        /// <summary>
        /// Parses the stanza text and routes each top-level iq or message node; other nodes are
        /// ignored. Any exception that escapes, including malformed XML, sends an error IQ back to
        /// the sender.
        /// </summary>
        private void ProcessMessage(TransportMessage transportMessage)
        {
            try
            {
                // take the message, work out what it is and how to route it.
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external resources referenced by the
                // text.
                doc.XmlResolver = null;
                doc.LoadXml(transportMessage.Message);
                foreach (XmlNode node in doc.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "iq":
                            ProcessIQ(transportMessage.FromSystemName, node);
                            break;
                        case "message":
                            ProcessMessage(transportMessage.FromSystemName, node);
                            break;
                        default:
                            break;
                    }
                }

            }
            catch (Exception err)
            {
                myLog.Error("Error processing stanza", err);

                // The error goes from the broker's address to the sender's, each with the broker
                // domain suffix appended.
                IQ errorIQ = new IQ(IqType.error, new Jid(BROKER_FROM_JID + BrokerManager.COMPASS_BROKER_DOMAIN_AT),       
                    new Jid(transportMessage.FromSystemName + BrokerManager.COMPASS_BROKER_DOMAIN_AT));   
                                    
                errorIQ.Error = new Error(ErrorCode.RemoteServerError);
                BrokerManager.GetInstance().Send(BROKER_FROM_JID, transportMessage.FromSystemName, errorIQ.ToString());
            }
        }
        
        private void ProcessMessage(string fromSystem, XmlNode parentNode)
        {
            // The first child must be a BrokerMessage element; anything else, including an empty
            // message, gets an error reply.
            if (parentNode.HasChildNodes == false || parentNode.ChildNodes[0].Name != "BrokerMessage")
            {
                myLog.Error("Error processing message");
                IQ errorIQ = new IQ(IqType.error, new Jid(BROKER_FROM_JID + BrokerManager.COMPASS_BROKER_DOMAIN_AT),
                    new Jid(fromSystem + BrokerManager.COMPASS_BROKER_DOMAIN_AT));
                errorIQ.Error = new Error(ErrorCode.RemoteServerError);
                BrokerManager.GetInstance().Send(BROKER_FROM_JID, fromSystem, errorIQ.ToString());
                return;
            }


            


            // Do schema checking

            XmlDocument doc = new XmlDocument();
            // The handler throws on every validation event. Warnings are reported too, so a
            // warning also rejects the message.
            XmlReaderSettings readerSettings = new XmlReaderSettings();

            XmlReader reader = null;
            try
            {
                // Only the BrokerMessage element is validated, not the message node around it.
                StringReader sreader = new StringReader(parentNode.ChildNodes[0].OuterXml);
                readerSettings.Schemas.Add(myBrokerXSD);
                readerSettings.ValidationType = ValidationType.Schema;
                readerSettings.ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings | XmlSchemaValidationFlags.ProcessIdentityConstraints;
                readerSettings.ValidationEventHandler += new ValidationEventHandler(Schemas_ValidationEventHandler);

                reader = XmlReader.Create(sreader, readerSettings);
                doc.Load(reader);
                reader.Close();

                // Removing a newly created delegate works because delegates compare equal by
                // target and method.
                readerSettings.ValidationEventHandler -= new ValidationEventHandler(Schemas_ValidationEventHandler);
            }
            catch (XmlSchemaValidationException err)
            {
                myLog.Error("Error validating against schema", err);
                if (reader != null)
                {
                    reader.Close();
                }

                readerSettings.ValidationEventHandler -= new ValidationEventHandler(Schemas_ValidationEventHandler);
                
                IQ schemaErrorIQ = new IQ(IqType.error, new Jid(BROKER_FROM_JID + BrokerManager.COMPASS_BROKER_DOMAIN_AT),
                    new Jid(fromSystem + BrokerManager.COMPASS_BROKER_DOMAIN_AT));
                schemaErrorIQ.Error = new Error(ErrorCode.RemoteServerError);
                Element errMsg = new Element();
                errMsg.TagName = "text";
                errMsg.Value = "Schema validation failed";
                schemaErrorIQ.Error.AddChild(errMsg);
                BrokerManager.GetInstance().Send(BROKER_FROM_JID, fromSystem, schemaErrorIQ.ToString());
                return;
            }

            // Second, we resend it
            string service = parentNode.ChildNodes[0].ChildNodes[1].LocalName;
            // An unknown service has no node here; ProcessService answers it with an error.
            string text = "<event xmlns='http://jabber.org/protocol/pubsub#event'><items node='" + (myBrokerServices.ContainsKey(service) ? myBrokerServices[service].BrokerNode.NodeName : "") + "'><item>";
            // The item carries the message node's inner XML as received, not the document loaded
            // for validation.
            text += parentNode.InnerXml;
            text += "</item></items></event>";

            // The service name is the local name of BrokerMessage's second child: for
            // BrokerMessage holding Header then Alert, it is "Alert". With fewer than two
            // children, the lookup throws, and the outer handler replies with an error.
            ProcessService(service, fromSystem, text);


        }

        /// <summary>
        /// Throws on every event, so XmlReader stops at the first problem and the caller's catch
        /// answers it.
        /// </summary>
        private void Schemas_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            throw new XmlSchemaValidationException("Schema validation failed:" + e.Severity.ToString() + ":" + e.Message);
        }


        /// <summary>
        /// Any warning or error while reading a schema aborts schema loading.
        /// </summary>
        private void XsdValidation(object o, ValidationEventArgs args)
        {            
            throw new ApplicationException("Schema load failed");
        }

        /// <summary>
        /// Sends the event text to each subscriber of the service's node while holding the node
        /// lock, so subscribe and unsubscribe calls on that node wait until the sending is done. A
        /// sender that is itself subscribed also receives the event.
        /// </summary>
        private void ProcessService(string serviceName, string fromSystem, string text)
        {
            if (myBrokerServices.ContainsKey(serviceName) == false)
            {
                IQ errorIQ = new IQ(IqType.error, new Jid(BROKER_FROM_JID + BrokerManager.COMPASS_BROKER_DOMAIN_AT),
                    new Jid(fromSystem + BrokerManager.COMPASS_BROKER_DOMAIN_AT));

                errorIQ.Error = new Error(ErrorCode.RemoteServerError);
                BrokerManager.GetInstance().Send(BROKER_FROM_JID, fromSystem, errorIQ.ToString());
                myLog.Error("Unknown service:" + serviceName);
                return;
            }
                
            lock (myBrokerServices[serviceName].BrokerNode.syncroot)
            foreach (string system in myBrokerServices[serviceName].BrokerNode.Subscriptions )
            {
                BrokerManager.GetInstance().Send(BROKER_FROM_JID, system, text);
            }
        }

        /// <summary>
        /// The id stays empty when the attribute is absent. Every pubsub child is processed, and
        /// any exception is answered with a plain error IQ.
        /// </summary>
        private void ProcessIQ(string fromSystem, XmlNode parentNode)
        {

            try
            {
                string id = "";

                // Check if we have an id, all of our messages require one
                if (parentNode.Attributes["id"] != null)
                {
                    id = parentNode.Attributes["id"].Value;
                }

                // First, we need to check if we have a pubsub node
                foreach (XmlNode node in parentNode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "pubsub":
                            ProcessPubSub(fromSystem, id, node);
                            break;

                        default:
                            break;
                    }
                }

            }
            catch (Exception err)
            {
                IQ errorIQ = new IQ(IqType.error, new Jid(BROKER_FROM_JID + BrokerManager.COMPASS_BROKER_DOMAIN_AT),
                    new Jid(fromSystem + BrokerManager.COMPASS_BROKER_DOMAIN_AT));

                errorIQ.Error = new Error(ErrorCode.RemoteServerError);
                BrokerManager.GetInstance().Send(BROKER_FROM_JID, fromSystem, errorIQ.ToString());
            }
        }

        /// <summary>
        /// Subscribe and unsubscribe children run in document order, so one pubsub element can
        /// carry several requests.
        /// </summary>
        private void ProcessPubSub(string fromSystem, string id, XmlNode parentNode)
        {
             foreach (XmlNode node in parentNode.ChildNodes)
             {
                switch (node.Name)
                {
                    case "subscribe":
                        ProcessSubscribe(fromSystem, id, node);
                        break;

                    case "unsubscribe":
                        ProcessUnsubscribe(fromSystem, id, node);
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// A request with no node attribute gets no reply. Subscribing twice leaves one entry.
        /// Success is answered with a subscribed state for that node; an unknown node gets a cancel
        /// error with item-not-found.
        /// </summary>
        private void ProcessSubscribe(string fromSystem, string id, XmlNode xmlNode)
        {
            if (xmlNode.Attributes["node"] != null)
            {

                string nodeName = xmlNode.Attributes["node"].Value;

                // now look up the hashmap of service/nodes
                if (myBrokerNodes.ContainsKey(nodeName) == true)
                {
                    lock (myBrokerNodes[nodeName].syncroot)
                    {
                        if (!myBrokerNodes[nodeName].Subscriptions.Contains(fromSystem))
                        {
                            myBrokerNodes[nodeName].Subscriptions.Add(fromSystem);
                        }
                    }

                    PubSubIq iq = new PubSubIq();
                    iq.From = new Jid(BROKER_FROM_JID + BrokerManager.COMPASS_BROKER_DOMAIN_AT);
                    iq.To = new Jid(fromSystem + BrokerManager.COMPASS_BROKER_DOMAIN_AT);
                    iq.Type = IqType.result;
                    iq.Id = id;

                    iq.PubSub.Subscriptions = new Subscriptions();
                    Subscription sub = iq.PubSub.Subscriptions.AddSubscription();
                    sub.Node = nodeName;
                    sub.SubscriptionState = SubscriptionState.subscribed;
                    BrokerManager.GetInstance().Send(BROKER_FROM_JID, fromSystem, iq.ToString());
                    myLog.Debug("Subscribed:" + fromSystem + " To Node:" + nodeName);
                }
                else
                {
                    PubSubIq iq = new PubSubIq();
                    iq.From = new Jid(BROKER_FROM_JID + BrokerManager.COMPASS_BROKER_DOMAIN_AT);
                    iq.To = new Jid(fromSystem + BrokerManager.COMPASS_BROKER_DOMAIN_AT);
                    iq.Id = id;
                    iq.Type = IqType.error;
                    iq.PubSub.Subscribe = new Subscribe(nodeName, new Jid("unknown" + BrokerManager.COMPASS_BROKER_DOMAIN_AT));
                    iq.Error = new Error(ErrorType.cancel);
                    iq.Error.InnerXml = "<item-not-found xmlns='urn:ietf:params:xml:ns:xmpp-stanzas'/>";
                    BrokerManager.GetInstance().Send(BROKER_FROM_JID, fromSystem, iq.ToString());
                }
            }
        }

        /// <summary>
        /// Success gets an empty result, even when the system was not subscribed. An unknown node
        /// gets a plain error, and a request with no node attribute gets no reply.
        /// </summary>
        private void ProcessUnsubscribe(string fromSystem, string id, XmlNode xmlNode)
        {
            if (xmlNode.Attributes["node"] != null)
            {

                string nodeName = xmlNode.Attributes["node"].Value;

                // now look up the hashmap of service/nodes
                if (myBrokerNodes.ContainsKey(nodeName) == true)
                {
                    lock (myBrokerNodes[nodeName].syncroot)
                    {
                        if (myBrokerNodes[nodeName].Subscriptions.Contains(fromSystem))
                        {
                            myBrokerNodes[nodeName].Subscriptions.Remove(fromSystem);
                        }
                    }

                    IQ iq = new IQ(IqType.result, new Jid(BROKER_FROM_JID + BrokerManager.COMPASS_BROKER_DOMAIN_AT),
                        new Jid(fromSystem + BrokerManager.COMPASS_BROKER_DOMAIN_AT));
                    iq.Id = id;
                    BrokerManager.GetInstance().Send(BROKER_FROM_JID, fromSystem, iq.ToString());
                    myLog.Debug("Unsubscribed:" + fromSystem + " To Node:" + nodeName);
                }
                else
                {
                    IQ errorIQ = new IQ(IqType.error, new Jid(BROKER_FROM_JID + BrokerManager.COMPASS_BROKER_DOMAIN_AT),
                    new Jid(fromSystem + BrokerManager.COMPASS_BROKER_DOMAIN_AT));

                    errorIQ.Error = new Error(ErrorCode.RemoteServerError);
                    BrokerManager.GetInstance().Send(BROKER_FROM_JID, fromSystem, errorIQ.ToString());
                }
            }
        }
        #region IDisposable Members

        /// <summary>
        /// Clears the loop flag and signals the event, so a waiting queue thread wakes and exits.
        /// The thread is not joined here.
        /// </summary>
        public void Dispose()
        {
            myLog.Debug("Disposing engine");
            myQueueThreadLoop = false;
            myQueueEvent.Set();
        }

        #endregion
    }
}
