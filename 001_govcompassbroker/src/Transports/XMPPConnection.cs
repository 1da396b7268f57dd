/*
 * Serves one XMPP client over a socket. Received bytes are read in 1024-byte chunks and pushed
 * into a stream parser, whose events answer the client's stream opening, report the stream end and
 * dispatch message and IQ elements. Each stream start is answered with a header carrying a new
 * GUID session id, and the client must fold that id into its login digest. When the digest
 * matches, the system name is set, and only then are messages and pubsub IQs forwarded. Writes are
 * asynchronous UTF-8 sends, and their failures are only logged.
 */
using System;
using System.Text;
using System.Net.Sockets;
using agsXMPP.Xml;
using agsXMPP;
using agsXMPP.Xml.Dom;
using System.IO;

using agsXMPP.protocol;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.iq.auth;

using log4net;

namespace gov.compass.broker.Transports
{
    internal class XMPPConnection : BrokerConnection
    {
        /// <summary>
        /// Size of the single receive buffer. Each read fills at most this many bytes before they
        /// are pushed to the parser.
        /// </summary>
        const int BUFFERSIZE = 1024;

        /// <summary>
        /// The same parser instance receives every chunk in arrival order and raises the start, end
        /// and element events handled below.
        /// </summary>
        private StreamParser myStreamParser;

        private Socket mySocket;
        private byte[] myBuffer = new byte[BUFFERSIZE];

        /// <summary>
        /// Replaced at each stream start by SendOpenStream, and used as the first part of the login
        /// digest.
        /// </summary>
        private string m_SessionId;
       
        /// <summary>
        /// The parser handlers are wired here, so the socket constructor, which chains to this one,
        /// always gets them.
        /// </summary>
        public XMPPConnection()
        {
            myStreamParser = new StreamParser();
            myStreamParser.OnStreamStart += new StreamHandler(streamParser_OnStreamStart);
            myStreamParser.OnStreamEnd += new StreamHandler(streamParser_OnStreamEnd);
            myStreamParser.OnStreamElement += new StreamHandler(streamParser_OnStreamElement);
        }

        public XMPPConnection(Socket sock, string password)
            : this()
        {
            mySocket = sock;
            // The password kept here is the last part of the digest input checked in ProcessIQ.
            mySystemPassword = password;
        }

        /// <summary>
        /// Starts the receive loop. Each completed read posts the next one from ReadCallback, so
        /// one receive at a time uses the shared buffer.
        /// </summary>
        public void StartConnection()
        {
            mySocket.BeginReceive(myBuffer, 0, BUFFERSIZE, SocketFlags.None, new AsyncCallback(ReadCallback), null);
        }

        public void ReadCallback(IAsyncResult ar)
        {
            try
            {
                int bytesRead = mySocket.EndReceive(ar);
                
                // Zero bytes means the peer closed its side, so the socket is closed and no
                // further receive is posted.
                if (bytesRead > 0)
                {
                    // Only the first bytesRead bytes are new; the rest of the buffer may still
                    // hold an earlier chunk.
                    myStreamParser.Push(myBuffer, 0, bytesRead);
                    mySocket.BeginReceive(myBuffer, 0, BUFFERSIZE, SocketFlags.None, new AsyncCallback(ReadCallback), null);
                }
                else
                {
                    mySocket.Shutdown(SocketShutdown.Both);
                    mySocket.Close();
                }
            }
            catch (Exception err)
            {
                myLog.Error("Error on read, closing connection", err);
               
                if (mySocket != null)
                {
                    // Shutdown is attempted only while the socket reports itself connected; Close
                    // runs either way.
                    if (mySocket != null && mySocket.Connected)
                    {
                        mySocket.Shutdown(SocketShutdown.Both);
                    }
                    mySocket.Close();
                    // Listeners learn of a disconnect from this error path or from the parser's
                    // stream-end event.
                    FireOnDisconnect();
                }
            }
        }

        /// <summary>
        /// The text is UTF-8 encoded and sent asynchronously, so this returns before the bytes go
        /// out. A send that fails to start is logged rather than thrown.
        /// </summary>
        public void Send(string data)
        {
            try
            {
                byte[] byteData = Encoding.UTF8.GetBytes(data);
                mySocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), null);
            }
            catch (Exception err)
            {
                myLog.Error("Unable to send message", err);
            }
        }

        /// <summary>
        /// Completes the asynchronous send. Errors are logged and go no further.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                mySocket.EndSend(ar);
            }
            catch (Exception err)
            {
                myLog.Error(err.ToString());
            }
        }

        /// <summary>
        /// Sends the closing stream tag, then shuts down and closes the socket.
        /// </summary>
        public override void Stop()
        {
            Send("</stream:stream>");
            mySocket.Shutdown(SocketShutdown.Both);
            mySocket.Close();
        }

        public string SessionId
        {
            get { return m_SessionId; }
            set { m_SessionId = value; }
        }

        /// <summary>
        /// Every stream opening from the client gets a fresh header and session id in reply.
        /// </summary>
        private void streamParser_OnStreamStart(object sender, Node e)
        {
            SendOpenStream();
        }

        private void streamParser_OnStreamEnd(object sender, Node e)
        {
            FireOnDisconnect();
        }

        private void streamParser_OnStreamElement(object sender, Node e)
        {
            try
            {
                // Presence is ignored. Types are compared exactly, so only elements whose runtime
                // type is Message or IQ take the branches below.
                if (e.GetType() != typeof(Presence))
                {
                    // Messages are forwarded only once the system has logged in.
                    if (e.GetType() == typeof(Message) && mySystemName != null)
                    {
                        // Forwards the recipient's user part together with the whole stanza
                        // serialized as XML.
                        Message m = e as Message;
                        FireOnMessage(m.To.User, m.ToString());
                    }
                    else if (e.GetType() == typeof(IQ))
                    {
                        ProcessIQ(e as IQ);
                    }
                }
            }
            catch (Exception err)
            {
                myLog.Error("Error processing stream", err);
            }
        }

        /// <summary>
        /// BitConverter gives text such as "0A-FF"; removing the dashes gives "0AFF". The result is
        /// uppercase, and the caller lowercases it.
        /// </summary>
        public string ByteArrayToString(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            return hex.Replace("-", "");
        }

        /// <summary>
        /// Runs three checks in turn on the same IQ object: login, pubsub forwarding, then ping.
        /// The later checks see the IQ as the login branch left it.
        /// </summary>
        private void ProcessIQ(IQ iq)
        {
            if (iq.Query is Auth)
            {
                Auth authenticationElement = iq.Query as Auth;

                switch (iq.Type)
                {
                    // A get asks which login fields exist; the reply is the same IQ, turned around
                    // and marked result, with empty password and digest fields added.
                    case IqType.get:
                        // swap to/from
                        iq.SwitchDirection();

                        iq.Type = IqType.result;
                        // add child stuff                    
                        authenticationElement.AddChild(new Element("password"));
                        authenticationElement.AddChild(new Element("digest"));
                        Send(iq);
                        break;


                    case IqType.set:
                        iq.SwitchDirection();

                        // The name is kept only once the digest is checked.
                        string systemName = authenticationElement.Username;
                        try
                        {
                            string myDigest;
                            string calcDigest;
                            myDigest = iq.Query.SelectSingleElement("digest").Value;
                            // The digest input is the session id, the lowercased name, the name's
                            // length in decimal, then the password. For session "s1", name "Alpha"
                            // and password "pw", this gives "s1alpha5pw". Its SHA-1 is hex encoded
                            // in lowercase and compared exactly with the client's digest element.
                            calcDigest = SessionId + systemName.ToLower() + systemName.Length + mySystemPassword;
                            System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create();
                            byte[] u8calcDigest = System.Text.Encoding.UTF8.GetBytes(calcDigest);
                            byte[] sha1Digest = sha1.ComputeHash(u8calcDigest);
                            calcDigest = ByteArrayToString(sha1Digest);
                            calcDigest = calcDigest.ToLower();
                            // The comparison is exact and case-sensitive, so the client must send
                            // lowercase hex. On a mismatch the name stays unset, and later
                            // messages from this client are still not forwarded.
                            if (calcDigest != myDigest)
                            {
                                myLog.Error("Authenticaton failed for:" + systemName);
                                // The error reply keeps the request id, so the client can match it
                                // to its login.
                                IQ error = new IQ(IqType.error);
                                error.Id = iq.Id;
                                error.To = iq.From;
                                error.From = iq.To;
                                error.Error.Code = ErrorCode.NotAuthorized;
                                Send(error);
                                return;
                            }
                        }
                        catch (Exception err)
                        {
                            // Any exception during the check, such as a missing digest element,
                            // ends the connection.
                            myLog.Error("Error testing password");
                            Stop();
                            return;
                        }

                        mySystemName = systemName;
                        // The system is taken in before its login is answered, so what is sent to
                        // it at once is not dropped.
                        FireOnConnect();
                        // Success is answered with an empty result: the auth query is removed
                        // before sending.
                        iq.Type = IqType.result;
                        iq.Query = null;
                        Send(iq);
                        break;
                }
            }

            // Each pubsub child element forwards the whole IQ once, and only after login.
            foreach (Node c in iq.ChildNodes)
            {
                if (c.NodeType == NodeType.Element)
                {
                    Element el = (Element)c;
                    if (el.TagName == "pubsub" && mySystemName != null)
                    {
                        FireOnMessage(iq.To.User, iq.ToString());
                    }
                }
            }

            // A first child named ping gets a result reply with every child removed.
            if (iq.FirstChild != null)
            {
                if (iq.FirstChild.TagName != null)
                {
                    if (iq.FirstChild.TagName == "ping")
                    {
                        // reply pong       
                        iq.SwitchDirection();
                        iq.Type = IqType.result;
                        iq.ChildNodes.Clear();
                        Send(iq);
                    }
                }
            }
        }

        private void ProcessRosterIQ(IQ iq)
        {
            if (iq.Type == IqType.get)
            {
                // swap our to and from
                iq.SwitchDirection();

                iq.Type = IqType.result;
                for (int i = 1; i < 11; i++)
                {   
                    RosterItem r = new RosterItem();
                    r.Name = "Item " + i.ToString();
                    r.Subscription = SubscriptionType.both;
                    r.Jid = new Jid("item" + i.ToString() + "@localhost");
                    r.AddGroup("localhost");

                    iq.Query.AddChild(r);
                }

                for (int i = 1; i < 11; i++)
                {
                    RosterItem r = new RosterItem();
                    r.Name = "Item JO " + i.ToString();
                    r.Subscription = SubscriptionType.both;
                    r.Jid = new Jid("item" + i.ToString() + "@jabber.org");
                    r.AddGroup("JO");

                    iq.Query.AddChild(r);
                }

                Send(iq);
            }
        }

        /// <summary>
        /// Builds the stream header: from localhost, the client namespace, and the new session id
        /// as the stream id. It has no closing tag, because the stream stays open until Stop.
        /// </summary>
        private void SendOpenStream()
        {
            string myServer = "localhost";

            SessionId = System.Guid.NewGuid().ToString();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<stream:stream from='");
            sb.Append(myServer);
            sb.Append("' xmlns='");
            sb.Append("jabber:client");
            sb.Append("' xmlns:stream='");
            sb.Append("http://etherx.jabber.org/streams");
            sb.Append("' id='");
            sb.Append(SessionId);
            sb.Append("'>");

            Send(sb.ToString());
        }

        /// <summary>
        /// Serializes the element to XML text and sends it like any other string.
        /// </summary>
        private void Send(Element el)
        {
            Send(el.ToString());
        }
       }
}
