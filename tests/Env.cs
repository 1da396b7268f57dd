using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using agsXMPP.Xml;
using agsXMPP.Xml.Dom;
using gov.compass.broker;
using log4net.Appender;
using Microsoft.Win32;
using Xunit;

namespace CompassTests
{
    /// <summary>
    /// What the tests share: the broker of this process, its log, ports, child programs and
    /// BrokerMessages.
    /// </summary>
    static class Env
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The broker's password in every registry of the tests, and the manager's in their
        /// settings; not the one that Settings.config ships with.
        /// </summary>
        public const string Password = "compass tests";
        private static readonly object myStartSyncRoot = new object();
        private static MemoryAppender myBrokerLog;

        /// <summary>
        /// Starts the broker of this process as Program does, once, with the tests' password, and
        /// waits until it listens on the port of its registry key.
        /// </summary>
        public static int StartBroker()
        {
            lock (myStartSyncRoot)
            {
                if (myBrokerLog == null)
                {
                    RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\CoMPASS\Broker");
                    key.SetValue("Password", Password);
                    key.Flush();
                    // The log is attached first, so that it holds what the broker's threads log at once.
                    myBrokerLog = new MemoryAppender();
                    ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.AddAppender(myBrokerLog);
                    BrokerManager.GetInstance();
                }
            }
            int port = BrokerPort;
            Assert.True(WaitUntil(() => Listening(port), 20), "The broker does not listen");
            return port;
        }

        public static int BrokerPort
        {
            get { return Convert.ToInt32(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\CoMPASS\Broker").GetValue("Port")); }
        }

        /// <summary>
        /// Runs the action with the broker's registry key removed, then puts it back.
        /// </summary>
        public static void WithoutBroker(Action action)
        {
            int port = BrokerPort;
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\CoMPASS\Broker");
            try
            {
                action();
            }
            finally
            {
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\CoMPASS\Broker");
                key.SetValue("Port", port);
                key.SetValue("Password", Password);
                key.Flush();
            }
        }

        public static bool BrokerLogged(string text, int seconds = 5)
        {
            return WaitUntil(() => myBrokerLog.GetEvents().Any(e => e.RenderedMessage.Contains(text)), seconds);
        }

        /// <summary>
        /// Runs the action while the broker's thread that logs a line holding the text is held up
        /// for a second there, as on a busy machine.
        /// </summary>
        public static void WithBrokerDelayedAt(string text, Action action)
        {
            DelayAppender delay = new DelayAppender { Text = text };
            log4net.Repository.Hierarchy.Logger root = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root;
            root.AddAppender(delay);
            try
            {
                action();
            }
            finally
            {
                root.RemoveAppender(delay);
            }
        }

        private class DelayAppender : AppenderSkeleton
        {
            public string Text;

            protected override void Append(log4net.Core.LoggingEvent e)
            {
                if (e.RenderedMessage.Contains(Text)) Thread.Sleep(1000);
            }
        }

        public static bool WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static bool Listening(int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "compass-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A registry folder for a child program holding the broker's key, with the port and the
        /// password when a port is given.
        /// </summary>
        public static string Registry(int? brokerPort)
        {
            string dir = TempDir();
            string key = Path.Combine(dir, "LocalMachine", "software", "compass", "broker");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), brokerPort == null ? "<values></values>"
                : "<values><value name=\"Port\" type=\"int\">" + brokerPort + "</value><value name=\"Password\" type=\"string\">" + Password + "</value></values>");
            return dir;
        }

        /// <summary>
        /// A whole BrokerMessage with the given payload element.
        /// </summary>
        public static string Message(string service, string content)
        {
            return "<BrokerMessage xmlns='http://compass.gov/broker/1'><Metadata xmlns='http://niem.gov/niem/nga/2.0'>" +
                "<SourceSystemName>tests</SourceSystemName></Metadata><" + service + ">" + content + "</" + service + "></BrokerMessage>";
        }

        /// <summary>
        /// The manager's Settings.config: GPS on, of the type and port given, with the monitor's
        /// seconds and the replicators' elements.
        /// </summary>
        public static string Settings(string gpsType, int gpsPort, string monitor, bool useBarcode, string replicators = "")
        {
            return "<settings><BrokerPassword>" + Password + "</BrokerPassword><UseGPS>True</UseGPS><UseBarcode>" + useBarcode + "</UseBarcode><BarcodeScannerPort>9</BarcodeScannerPort>" +
                "<GPSType>" + gpsType + "</GPSType><GPSPort>" + gpsPort + "</GPSPort><GPSMonitor>" + monitor + "</GPSMonitor>" +
                "<GPSReplicator>" + replicators + "</GPSReplicator></settings>";
        }

        public static void SendUdp(int port, string text)
        {
            using (UdpClient c = new UdpClient())
            {
                byte[] data = Encoding.ASCII.GetBytes(text);
                c.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
        }
    }

    /// <summary>
    /// A program of this build run with Mono (or another command), its output collected.
    /// </summary>
    sealed class Child : IDisposable
    {
        private readonly Process myProcess;
        private readonly StringBuilder myOutput = new StringBuilder();

        public Child(string exe, string args, string registry = null, string workDir = null, string lang = null)
            : this("mono", "\"" + Path.Combine(Env.Bin, exe) + "\" " + args, registry, workDir, true, lang)
        {
        }

        public Child(string file, string args, string registry, string workDir, bool redirect, string lang = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = redirect;
            psi.WorkingDirectory = workDir ?? Env.Bin;
            if (registry != null) psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            psi.EnvironmentVariables["BROKER_PASSWORD"] = Env.Password;
            if (lang != null) psi.EnvironmentVariables["LANG"] = lang;
            myProcess = new Process();
            myProcess.StartInfo = psi;
            myProcess.OutputDataReceived += (s, e) => { lock (myOutput) myOutput.AppendLine(e.Data); };
            myProcess.ErrorDataReceived += (s, e) => { lock (myOutput) myOutput.AppendLine(e.Data); };
            myProcess.Start();
            if (redirect)
            {
                myProcess.BeginOutputReadLine();
                myProcess.BeginErrorReadLine();
            }
        }

        public string Output
        {
            get { lock (myOutput) return myOutput.ToString(); }
        }

        public bool WaitFor(string text, int seconds = 20)
        {
            return Env.WaitUntil(() => Output.Contains(text), seconds);
        }

        public void Dispose()
        {
            try
            {
                myProcess.Kill();
                myProcess.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// A raw XMPP client: writes stanzas as text and reads what comes back with the stream parser.
    /// </summary>
    sealed class XmppClient : IDisposable
    {
        private readonly TcpClient myClient = new TcpClient();
        private readonly BlockingCollection<Element> myStanzas = new BlockingCollection<Element>();
        private readonly ManualResetEvent myStarted = new ManualResetEvent(false);
        private string myStreamId;
        private int myNextId;

        public XmppClient(int port)
        {
            myClient.Connect(IPAddress.Loopback, port);
            StreamParser parser = new StreamParser();
            parser.OnStreamStart += (s, e) => { myStreamId = ((Element)e).GetAttribute("id"); myStarted.Set(); };
            parser.OnStreamElement += (s, e) => myStanzas.Add((Element)e);
            NetworkStream stream = myClient.GetStream();
            Thread reader = new Thread(() =>
            {
                byte[] buffer = new byte[4096];
                int read;
                try
                {
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) parser.Push(buffer, 0, read);
                }
                catch (Exception)
                {
                }
            });
            reader.IsBackground = true;
            reader.Start();
            Send("<?xml version='1.0'?><stream:stream to='broker.compass.gov' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams'>");
            Assert.True(myStarted.WaitOne(5000), "No stream header from the broker");
        }

        /// <summary>
        /// A connected client, logged in under the name.
        /// </summary>
        public static XmppClient LoggedIn(string name, int port = 0)
        {
            XmppClient c = new XmppClient(port == 0 ? Env.BrokerPort : port);
            Assert.Equal("result", c.Login(name).GetAttribute("type"));
            return c;
        }

        /// <summary>
        /// Sends the login with the digest that XMPPConnection checks, made with the password
        /// given, or the digest given, in two writes, and returns the answer.
        /// </summary>
        public Element Login(string name, string digest = null, string password = Env.Password)
        {
            if (digest == null)
            {
                byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(myStreamId + name.ToLower() + name.Length + password));
                digest = BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
            Send("<iq type='set' id='auth'><query xmlns='jabber:iq:auth'><username>" + name);
            Thread.Sleep(50);
            Send("</username><digest>" + digest + "</digest><resource>app</resource></query></iq>");
            return Next(e => e.TagName == "iq");
        }

        public void Send(string xml)
        {
            byte[] data = Encoding.UTF8.GetBytes(xml);
            myClient.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// Sends an iq to the broker and returns the answer, which the broker wraps in a message.
        /// </summary>
        public Element Request(string child)
        {
            string id = "t" + (++myNextId);
            Send("<iq type='set' to='broker@broker.compass.gov' id='" + id + "'>" + child + "</iq>");
            return Next(e => e.SelectSingleElement("iq") != null && e.SelectSingleElement("iq").GetAttribute("id") == id);
        }

        public Element Subscribe(string node, string verb = "subscribe")
        {
            return Request("<pubsub xmlns='http://jabber.org/protocol/pubsub'><" + verb + " node='" + node + "'/></pubsub>");
        }

        public void Publish(string brokerMessage)
        {
            Send("<message to='broker@broker.compass.gov'>" + brokerMessage + "</message>");
        }

        /// <summary>
        /// The BrokerMessage of the next event published on the node, or null.
        /// </summary>
        public Element NextEvent(string node, int seconds = 5)
        {
            Element m = Next(e => e.SelectSingleElement("items") != null && e.SelectSingleElement("items").GetAttribute("node") == node, seconds);
            return m == null ? null : m.SelectSingleElement("item").FirstChild;
        }

        /// <summary>
        /// The next stanza that matches, skipping the others, or null after the wait.
        /// </summary>
        public Element Next(Func<Element, bool> match, int seconds = 5)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            Element e;
            while (myStanzas.TryTake(out e, (int)Math.Max(0, (end - DateTime.Now).TotalMilliseconds)))
            {
                if (match(e)) return e;
            }
            return null;
        }

        public void Dispose()
        {
            myClient.Close();
        }
    }
}
