/*
 * Exercises the broker over raw XMPP: each test opens XmppClient connections to the broker that
 * the shared "compass" collection starts in this process, logs in, writes stanzas as text and
 * waits for replies or for lines in the broker's log. Startup is tested apart, against broker.exe
 * run as child programs that each read a registry folder of their own. The broker and its log are
 * shared and the log is never cleared, so each test logs in under system names of its own, and a
 * log line it waits for cannot be one written by another test.
 */
using System.IO;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using gov.compass.broker;
using Xunit;

namespace CompassTests
{
    [Collection("compass")]
    public class BrokerTests
    {
        /// <summary>
        /// Builds a complete LicenseQuery BrokerMessage whose Note holds the text, so a test can
        /// find that text again in what a subscriber receives.
        /// </summary>
        private static string License(string note)
        {
            return Env.Message("LicenseQuery", "<Note>" + note + "</Note>");
        }

        [Fact]
        public void Starts_from_the_registry_port_as_a_console_program_and_as_a_service()
        {
            // FreePort only gives a port that was free a moment ago; the child broker learns it
            // from the values that Env.Registry writes.
            int port = Env.FreePort();
            // "noservice" runs broker.exe as a console program, and MONO_REGISTRY_PATH points it
            // at the temporary registry holding the port and the password; broker.Output becomes
            // the failure message, so a failing run shows what the child printed.
            using (Child broker = new Child("broker.exe", "noservice", Env.Registry(port)))
            {
                Assert.True(Env.WaitUntil(() => Env.Listening(port), 20), broker.Output);
                // The port is passed explicitly so that this login goes to the child broker and
                // not to the broker of this process.
                using (XmppClient c = XmppClient.LoggedIn("b1", port))
                {
                    Assert.True(broker.WaitFor("Connected:b1"), broker.Output);
                }
            }

            // A fresh registry folder with the same port, which is free again because Dispose
            // killed the console broker.
            string registry = Env.Registry(port);
            string lockFile = Path.Combine(registry, "broker.lock");
            // This constructor is called with redirect false, so no output is collected; the lock
            // file that -l names is read at the next step to get the process id that kill is
            // given.
            using (new Child("mono-service", "-l:" + lockFile + " -d:" + Env.Bin + " broker.exe", registry, null, false))
            {
                Assert.True(Env.WaitUntil(() => Env.Listening(port), 20));
                using (new Child("kill", File.ReadAllText(lockFile).Trim(), null, null, false))
                {
                    // The port has to close while the service Child is still open, so the stop
                    // comes from the kill and not from Dispose.
                    Assert.True(Env.WaitUntil(() => !Env.Listening(port), 20), "The service did not stop");
                }
            }

            // Registry(null) writes an empty values element, so the broker key has no Port, and
            // the broker must report that it cannot find its port rather than listen.
            using (Child broker = new Child("broker.exe", "noservice", Env.Registry(null)))
            {
                Assert.True(broker.WaitFor("Can not find CoMPASS Broker port."), broker.Output);
                Assert.False(Env.Listening(port));
            }
        }

        [Fact]
        public void Login_takes_the_right_digest_and_refuses_a_wrong_one()
        {
            // Both connections reach the in-process broker; only ok logs in with the digest that
            // Login computes.
            using (XmppClient ok = new XmppClient(Env.BrokerPort))
            using (XmppClient wrong = new XmppClient(Env.BrokerPort))
            {
                Assert.Equal("result", ok.Login("b2ok").GetAttribute("type"));

                // A fixed digest that is not the SHA-1 of stream id, lower-cased name, name length
                // and password, so the broker answers with an error iq carrying code 401.
                Element refused = wrong.Login("b2wrong", "0123456789abcdef");
                Assert.Equal("error", refused.GetAttribute("type"));
                Assert.Equal("401", refused.SelectSingleElement("error").GetAttribute("code"));

                // Not registered: a message to the refused name is dropped.
                ok.Send("<message to='b2wrong@broker.compass.gov'><body>hi</body></message>");
                // The log line names the sender first and then the recipient.
                Assert.True(Env.BrokerLogged("Message dropped:b2ok b2wrong"));
                // One second without a message shows that the refused connection was never
                // registered under its name.
                Assert.Null(wrong.Next(e => e is Message, 1));

                // A digest of the public stream id and the name alone, without the password.
                Assert.Equal("error", wrong.Login("b2wrong", null, "").GetAttribute("type"));

                // Neither the refused connection nor one that never logged in sends as anyone.
                using (XmppClient none = new XmppClient(Env.BrokerPort))
                {
                    wrong.Send("<message to='b2ok@broker.compass.gov'><body>refused</body></message>");
                    none.Send("<message to='b2ok@broker.compass.gov'><body>no login</body></message>");
                    // Two seconds with no message for ok covers both sends, from the refused
                    // connection and from the one that never logged in.
                    Assert.Null(ok.Next(e => e is Message, 2));
                }
            }
        }

        [Fact]
        public void Relays_to_a_connected_system_and_drops_a_message_to_an_unknown_one()
        {
            using (XmppClient a = XmppClient.LoggedIn("b3a"))
            {
                // A message sent as soon as a system's login is answered reaches it, even where the
                // broker is slow to take the system in.
                Element m = null;
                // The broker thread that logs "Connected:b3b" is held for a second, so a's message
                // can arrive before b is taken in; it must still be delivered. The login uses
                // "B3B" while the address and the log line are lower case, so names are matched
                // regardless of case.
                Env.WithBrokerDelayedAt("Connected:b3b", () =>
                {
                    using (XmppClient b = XmppClient.LoggedIn("B3B"))
                    {
                        a.Send("<message to='b3b@broker.compass.gov'><body>hello b</body></message>");
                        m = b.Next(e => e is Message);
                    }
                });
                Assert.NotNull(m);
                // The broker stamps the sender's lower-cased name with the resource "app" that
                // Login sends.
                Assert.Equal("b3a@broker.compass.gov/app", m.GetAttribute("from"));
                Assert.Equal("hello b", m.SelectSingleElement("body").Value);

                a.Send("<message to='nobody@broker.compass.gov'><body>lost</body></message>");
                // An address with no connected system is dropped and logged with both names.
                Assert.True(Env.BrokerLogged("Message dropped:b3a nobody"));
            }
        }

        [Fact]
        public void Answers_the_info_query_with_its_version()
        {
            using (XmppClient a = XmppClient.LoggedIn("b4"))
            {
                a.Send("<message to='manager@broker.compass.gov'><ComapssInfoQuery/></message>");
                Element m = a.Next(e => e.SelectSingleElement("CompassInfo") != null);
                Assert.Equal("manager@broker.compass.gov/app", m.GetAttribute("from"));
                Assert.Equal(typeof(BrokerManager).Assembly.GetName().Version.ToString(), m.SelectSingleElement("Version").Value);
            }
        }

        [Fact]
        public void Subscribes_and_unsubscribes_and_refuses_an_unknown_node()
        {
            using (XmppClient s = XmppClient.LoggedIn("b5s"))
            using (XmppClient p = XmppClient.LoggedIn("b5p"))
            {
                // Subscribe returns the message that wraps the broker's iq answer; its
                // subscription element carries the node and the state.
                Element sub = s.Subscribe("/compass/license").SelectSingleElement("subscription");
                Assert.Equal("/compass/license", sub.GetAttribute("node"));
                Assert.Equal("subscribed", sub.GetAttribute("subscription"));
                p.Publish(License("b5 first"));
                Assert.Contains("b5 first", s.NextEvent("/compass/license").Value);

                // Unsubscribing is the same pubsub request with the verb changed.
                Assert.Equal("result", s.Subscribe("/compass/license", "unsubscribe").SelectSingleElement("iq").GetAttribute("type"));
                p.Publish(License("b5 second"));
                // Two seconds with no event shows that the second publication no longer reaches s.
                Assert.Null(s.NextEvent("/compass/license", 2));

                // A node the broker does not know is refused with an error iq holding
                // item-not-found.
                Element unknown = s.Subscribe("/compass/nosuch");
                Assert.Equal("error", unknown.SelectSingleElement("iq").GetAttribute("type"));
                Assert.NotNull(unknown.SelectSingleElement("item-not-found"));
            }
        }

        [Fact]
        public void Publishes_to_every_subscriber_and_refuses_a_bad_message_or_service()
        {
            using (XmppClient s1 = XmppClient.LoggedIn("b6s1"))
            using (XmppClient s2 = XmppClient.LoggedIn("b6s2"))
            using (XmppClient p = XmppClient.LoggedIn("b6p"))
            {
                s1.Subscribe("/compass/license");
                s2.Subscribe("/compass/license");
                p.Publish(License("b6"));
                foreach (XmppClient s in new[] { s1, s2 })
                {
                    // The item's first child is the published BrokerMessage itself, so each
                    // subscriber gets the root element with the Note intact.
                    Element message = s.NextEvent("/compass/license");
                    Assert.Equal("BrokerMessage", message.TagName);
                    Assert.Equal("b6", message.SelectSingleElement("Note").Value);
                }

                // A LicenseQuery without Metadata fails the schema, and the error text goes back
                // to the publisher.
                p.Publish("<BrokerMessage xmlns='http://compass.gov/broker/1'><LicenseQuery/></BrokerMessage>");
                Element error = p.Next(e => e.SelectSingleElement("error") != null);
                Assert.Equal("Schema validation failed", error.SelectSingleElement("text").Value);

                // A payload element naming no known service is answered with code 502.
                p.Publish(Env.Message("NoSuchService", ""));
                error = p.Next(e => e.SelectSingleElement("error") != null);
                Assert.Equal("502", error.SelectSingleElement("error").GetAttribute("code"));
                // The refused publication must not reach a subscriber within a second.
                Assert.Null(s1.NextEvent("/compass/license", 1));

                // A message to the broker that holds no BrokerMessage, empty or with another child.
                p.Send("<message to='broker@broker.compass.gov'/>");
                // A message holding nothing is answered with an error and logged.
                Assert.NotNull(p.Next(e => e.SelectSingleElement("error") != null));
                Assert.True(Env.BrokerLogged("Error processing message"));
                p.Send("<message to='broker@broker.compass.gov'><body>b6</body></message>");
                error = p.Next(e => e.SelectSingleElement("error") != null);
                Assert.Equal("502", error.SelectSingleElement("error").GetAttribute("code"));
                // A message with a body but no BrokerMessage gets 502 with no text element, unlike
                // the schema failure.
                Assert.Null(error.SelectSingleElement("text"));
            }
        }

        [Fact]
        public void Answers_a_ping()
        {
            using (XmppClient a = XmppClient.LoggedIn("b7"))
            {
                // An XMPP ping to the broker is answered with a result iq that keeps the id and
                // has no child.
                a.Send("<iq type='get' id='ping1' to='broker@broker.compass.gov'><ping xmlns='urn:xmpp:ping'/></iq>");
                Element pong = a.Next(e => e.GetAttribute("id") == "ping1");
                Assert.Equal("result", pong.GetAttribute("type"));
                Assert.Null(pong.FirstChild);
            }
        }

        [Fact]
        public void A_disconnect_ends_the_subscriptions_of_the_system()
        {
            using (XmppClient gone = XmppClient.LoggedIn("b8gone"))
            using (XmppClient s = XmppClient.LoggedIn("b8s"))
            using (XmppClient p = XmppClient.LoggedIn("b8p"))
            {
                gone.Subscribe("/compass/license");
                s.Subscribe("/compass/license");
                // Closing the stream ends gone's connection, and the broker logs the disconnect
                // before the publication.
                gone.Send("</stream:stream>");
                Assert.True(Env.BrokerLogged("Disconnecting:b8gone"));

                p.Publish(License("b8"));
                Assert.NotNull(s.NextEvent("/compass/license"));
                // The publication reaches s only; gone's subscription ended with its connection.
                Assert.Null(gone.NextEvent("/compass/license", 1));

                // The end of a connection that a reconnect under the same name replaced.
                using (XmppClient old = XmppClient.LoggedIn("b8again"))
                using (XmppClient again = XmppClient.LoggedIn("b8again"))
                {
                    // The second login under b8again replaced the first, so closing the old stream
                    // must neither log a disconnect for the name within a second nor stop delivery
                    // to the newer connection.
                    old.Send("</stream:stream>");
                    Assert.False(Env.BrokerLogged("Disconnecting:b8again", 1));
                    p.Send("<message to='b8again@broker.compass.gov'><body>still here</body></message>");
                    Assert.Equal("still here", again.Next(e => e is Message).SelectSingleElement("body").Value);
                }
            }
        }
    }
}
