using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using agsXMPP.protocol.client;
using agsXMPP.Xml;
using agsXMPP.Xml.Dom;
using gov.compass.broker.client.Messages;
using Microsoft.Win32;
using NLog;

namespace gov.compass.broker.client
{
    /// <summary>
    /// Raised for each message published on a node the system subscribed to: the node, the name of
    /// the payload and the whole BrokerMessage XML.
    /// </summary>
    public delegate void BrokerMessageReceivedEvent(string node, string type, string message);

    /// <summary>
    /// The connection of one system to the broker, over XMPP on loopback at the port the broker's
    /// registry key names. Reach it through GetInstance.
    /// </summary>
    public class BrokerConnectionManager
    {
        private static readonly Logger myLog = LogManager.GetCurrentClassLogger();

        private const string BROKER_KEY = @"Software\CoMPASS\Broker";
        private const string BROKER_JID = "broker@broker.compass.gov";
        /// <summary>
        /// Milliseconds to wait for the broker to answer the stream, a login or a subscription.
        /// </summary>
        private const int ANSWER_TIMEOUT = 10000;

        private static BrokerConnectionManager myInstance;

        private TcpClient myClient;
        private object mySendSyncRoot = new object();
        private string mySystemName;
        private int myNextId;

        /// <summary>
        /// The id of the iq whose answer a caller waits for, and the answer once it came.
        /// </summary>
        private string myPendingId;
        private Element myAnswer;
        private ManualResetEvent myAnswerEvent = new ManualResetEvent(false);

        public event BrokerMessageReceivedEvent MessageReceived;

        public static BrokerConnectionManager GetInstance()
        {
            if (myInstance == null) myInstance = new BrokerConnectionManager();
            return myInstance;
        }

        /// <summary>
        /// Whether the broker is installed on this machine: its registry key is there.
        /// </summary>
        public bool Installed
        {
            get
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(BROKER_KEY);
                if (key == null) return false;
                key.Close();
                return true;
            }
        }

        public string SystemName
        {
            get { return mySystemName; }
        }

        /// <summary>
        /// Connects and logs in as the named system, replacing any earlier connection. The broker
        /// checks a digest of the stream id, the name and its password, so the password is not
        /// sent. Returns once the broker accepted the system and throws where it refused.
        /// </summary>
        public void Connect(string name, string password)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(BROKER_KEY);
            if (key == null) throw new CoMPASSNotInstalledException();
            int port = Convert.ToInt32(key.GetValue("Port"));
            key.Close();

            if (myClient != null) myClient.Close();
            myClient = new TcpClient();
            myClient.Connect(IPAddress.Loopback, port);

            StreamParser parser = new StreamParser();
            parser.OnStreamStart += new StreamHandler(parser_OnStreamStart);
            parser.OnStreamElement += new StreamHandler(parser_OnStreamElement);
            NetworkStream stream = myClient.GetStream();
            Thread reader = new Thread(() => Read(stream, parser));
            reader.IsBackground = true;
            reader.Start();

            Element header = Request(null, "<?xml version='1.0'?><stream:stream to='broker.compass.gov' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams'>");

            SHA1 sha1 = SHA1.Create();
            byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(header.GetAttribute("id") + name.ToLower() + name.Length + password));
            string digest = BitConverter.ToString(hash).Replace("-", "").ToLower();
            Element answer = Request("auth", "<iq type='set' id='auth'><query xmlns='jabber:iq:auth'><username>" + SecurityElement.Escape(name) +
                "</username><digest>" + digest + "</digest><resource>app</resource></query></iq>");
            if (answer.GetAttribute("type") != "result")
            {
                myClient.Close();
                throw new ApplicationException("The broker refused the login of " + name);
            }
            mySystemName = name;
        }

        /// <summary>
        /// Subscribes this system to a node and waits for the broker's answer, which is logged.
        /// </summary>
        public void SubscribeToNode(string node)
        {
            string id = "sub" + Interlocked.Increment(ref myNextId);
            Request(id, "<iq type='set' to='" + BROKER_JID + "' id='" + id + "'><pubsub xmlns='http://jabber.org/protocol/pubsub'><subscribe node='" +
                SecurityElement.Escape(node) + "' jid='" + SecurityElement.Escape(mySystemName) + "@broker.compass.gov'/></pubsub></iq>");
        }

        /// <summary>
        /// Publishes a message: the broker checks it and sends it to the subscribers of its node.
        /// </summary>
        public void SendBrokerMessage(BrokerMessage message)
        {
            Send("<message to='" + BROKER_JID + "'>" + message.Serialize() + "</message>");
        }

        private void Send(string xml)
        {
            byte[] data = Encoding.UTF8.GetBytes(xml);
            lock (mySendSyncRoot)
            {
                myClient.GetStream().Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Sends and waits for the answer: the stream header, or the iq with this id.
        /// </summary>
        private Element Request(string id, string xml)
        {
            myPendingId = id;
            myAnswerEvent.Reset();
            Send(xml);
            if (!myAnswerEvent.WaitOne(ANSWER_TIMEOUT))
            {
                throw new ApplicationException("No answer from the broker");
            }
            return myAnswer;
        }

        private void Read(NetworkStream stream, StreamParser parser)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    parser.Push(buffer, 0, read);
                }
            }
            catch (Exception ex)
            {
                myLog.Debug("Connection closed: " + ex.Message);
            }
        }

        private void parser_OnStreamStart(object sender, Node e)
        {
            myAnswer = (Element)e;
            myAnswerEvent.Set();
        }

        /// <summary>
        /// Raises MessageReceived for a pubsub event; anything else is logged, and an iq answer,
        /// bare or wrapped in a message by the broker, is handed to the caller waiting for it.
        /// </summary>
        private void parser_OnStreamElement(object sender, Node e)
        {
            try
            {
                Element stanza = (Element)e;
                Element items = stanza.SelectSingleElement("items");
                Element item = items == null ? null : items.SelectSingleElement("item");
                Element brokerMessage = item == null ? null : item.FirstChild;
                if (stanza is Message && brokerMessage != null)
                {
                    Element payload = brokerMessage.ChildNodes.OfType<Element>().ElementAt(1);
                    if (MessageReceived != null)
                    {
                        MessageReceived(items.GetAttribute("node"), payload.TagName, brokerMessage.ToString());
                    }
                    return;
                }

                myLog.Info("From the broker: " + stanza);
                Element iq = stanza is IQ ? stanza : stanza.SelectSingleElement("iq");
                if (iq != null && myPendingId != null && iq.GetAttribute("id") == myPendingId)
                {
                    myAnswer = iq;
                    myAnswerEvent.Set();
                }
            }
            catch (Exception ex)
            {
                myLog.ErrorException("Error processing a message from the broker", ex);
            }
        }
    }
}
