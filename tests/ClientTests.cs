/*
 * Tests the client library's BrokerConnectionManager against the in-process broker: connecting
 * under a system name, raising MessageReceived for subscribed nodes, publishing typed messages,
 * and a DriversLicense's round trip through its XML, plus BrokerExample.exe run as child programs.
 * The manager comes from GetInstance and stays in the process between tests, so Connected connects
 * only when it has no name yet, and handlers are removed in finally. Raw XmppClient connections
 * stand on the other side as subscribers or publishers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using agsXMPP.Xml.Dom;
using gov.compass.broker.client;
using gov.compass.broker.client.Messages;
using Xunit;

namespace CompassTests
{
    [Collection("compass")]
    public class ClientTests
    {
        /// <summary>
        /// The library's connection, under the name that the manager gives it, as the manager may
        /// already hold it in this process.
        /// </summary>
        private static BrokerConnectionManager Connected()
        {
            BrokerConnectionManager bcm = BrokerConnectionManager.GetInstance();
            // A null SystemName is the one case in which Connect is called here; otherwise the
            // connection already held is reused.
            if (bcm.SystemName == null) bcm.Connect("CompassManager", Env.Password);
            return bcm;
        }

        /// <summary>
        /// Gives every field, nested ones too, a value of its own: text named for the field, a
        /// date, a number, true, or an enum member.
        /// </summary>
        private static object Filled(Type type, string prefix)
        {
            // Needs a public parameterless constructor on the type and on each nested type that
            // gets filled.
            object o = Activator.CreateInstance(type);
            int i = 0;
            foreach (FieldInfo f in type.GetFields())
            {
                // i numbers the fields from 1 in GetFields order, so ints and dates differ between
                // fields; the third field gets 1993-04-04 (1990+3, 1+3%12, 1+3%28), and with two
                // enum members it takes the one at index 1.
                i++;
                Type t = f.FieldType;
                // Any other type is filled as a nested object, with the prefix extended, so
                // LicenseNumber inside LicenseInformation gets the text
                // "LicenseInformation.LicenseNumber".
                object value = t == typeof(string) ? prefix + f.Name
                    : t == typeof(DateTime) ? new DateTime(1990 + i, 1 + i % 12, 1 + i % 28)
                    : t == typeof(int) ? i
                    : t == typeof(bool) ? true
                    : t.IsEnum ? Enum.GetValues(t).GetValue(i % Enum.GetValues(t).Length)
                    : Filled(t, prefix + f.Name + ".");
                f.SetValue(o, value);
            }
            return o;
        }

        private static void AssertSameFields(object expected, object actual, string path)
        {
            foreach (FieldInfo f in expected.GetType().GetFields())
            {
                // Serialize writes no full name for the driver's own name, only for the alternate.
                if (path + f.Name == "DriverName.PersonFullName") continue;
                object e = f.GetValue(expected), a = f.GetValue(actual);
                // Class fields other than string are compared recursively with the same path
                // scheme; value types and strings are compared with Equals, and the message names
                // the path.
                if (f.FieldType.IsClass && f.FieldType != typeof(string)) AssertSameFields(e, a, path + f.Name + ".");
                else Assert.True(Equals(e, a), path + f.Name + ": " + e + " came back as " + a);
            }
        }

        [Fact]
        public void Connects_as_a_named_system_and_refuses_where_the_broker_is_not_installed()
        {
            BrokerConnectionManager bcm = BrokerConnectionManager.GetInstance();
            Assert.True(bcm.Installed);
            bcm.Connect("CompassManager", Env.Password);
            Assert.Equal("CompassManager", bcm.SystemName);
            // The broker logs the system name in lower case.
            Assert.True(Env.BrokerLogged("Adding system:compassmanager"));

            Env.WithoutBroker(() =>
            {
                Assert.False(bcm.Installed);
                // With the broker's key deleted, Installed is false and Connect throws;
                // WithoutBroker restores the port and password afterwards.
                Assert.Throws<CoMPASSNotInstalledException>(() => bcm.Connect("CompassManager", Env.Password));
            });
        }

        [Fact]
        public void Raises_each_message_published_on_a_subscribed_node()
        {
            BrokerConnectionManager bcm = Connected();
            // The collection carries the event from the library's thread to the test, and TryTake
            // waits up to 5 seconds.
            BlockingCollection<string[]> received = new BlockingCollection<string[]>();
            BrokerMessageReceivedEvent handler = (node, type, message) => received.Add(new[] { node, type, message });
            bcm.MessageReceived += handler;
            try
            {
                bcm.SubscribeToNode("/compass/license");
                using (XmppClient p = XmppClient.LoggedIn("c2p"))
                {
                    p.Publish(Env.Message("LicenseQuery", "<Note>c2</Note>"));
                    string[] r;
                    Assert.True(received.TryTake(out r, 5000));
                    Assert.Equal("/compass/license", r[0]);
                    Assert.Equal("LicenseQuery", r[1]);
                    // The message arrives re-serialized with a double-quoted namespace, although
                    // Env.Message writes single quotes.
                    Assert.StartsWith("<BrokerMessage xmlns=\"http://compass.gov/broker/1\">", r[2]);
                    Assert.Contains("<Note>c2</Note>", r[2]);
                }
            }
            finally
            {
                // Removed in finally because the manager and its event outlive this test.
                bcm.MessageReceived -= handler;
            }
        }

        [Fact]
        public void Publishes_a_GPS_position_and_a_drivers_license_to_the_subscribers_of_their_nodes()
        {
            BrokerConnectionManager bcm = Connected();
            using (XmppClient s = XmppClient.LoggedIn("c3s"))
            {
                s.Subscribe("/compass/gps");
                s.Subscribe("/compass/license");

                GPSPositionEvent gps = new GPSPositionEvent();
                gps.GPSTime = new DateTime(2026, 12, 14, 23, 24, 12);
                gps.Point = new Point();
                gps.Point.Latitude = "38.75";
                gps.Point.Longitude = "-95.21";
                gps.Point.Elevation = "775.6";
                gps.Satellites = "7";
                gps.Bearing = "0";
                gps.FixType = FixType.dgps;
                // The position arrives on /compass/gps and the license on /compass/license, so
                // each message type goes to its own node.
                bcm.SendBrokerMessage(gps);
                Element position = s.NextEvent("/compass/gps");
                // SourceSystemName is filled with the name the manager connected under.
                Assert.Equal("CompassManager", position.SelectSingleElement("SourceSystemName").Value);
                Assert.Equal("38.75", position.SelectSingleElement("Latitude").Value);
                Assert.Equal("dgps", position.SelectSingleElement("FixType").Value);
                // The time is written without zone or fraction, and the unset Speed is left out.
                Assert.Equal("2026-12-14T23:24:12", position.SelectSingleElement("GPSTime").Value);
                Assert.Null(position.SelectSingleElement("Speed"));

                DriversLicense license = (DriversLicense)Filled(typeof(DriversLicense), "");
                bcm.SendBrokerMessage(license);
                Element published = s.NextEvent("/compass/license");
                // The second child of the BrokerMessage is the LicenseQuery payload.
                Assert.Equal("LicenseQuery", ((Element)published.ChildNodes[1]).TagName);
                Assert.Equal("LicenseInformation.LicenseNumber", DriversLicense.Deserialize(published.ToString()).LicenseInformation.LicenseNumber);
            }
        }

        [Fact]
        public void A_drivers_license_comes_back_from_its_XML_with_every_field()
        {
            DriversLicense license = (DriversLicense)Filled(typeof(DriversLicense), "");
            // Every field must come back after Serialize and Deserialize, except the driver's own
            // full name that AssertSameFields skips.
            AssertSameFields(license, DriversLicense.Deserialize(license.Serialize()), "");
        }

        [Fact]
        public void The_example_prints_what_arrives_and_publishes_a_file()
        {
            string dir = Env.TempDir();
            string good = Path.Combine(dir, "license.xml"), bad = Path.Combine(dir, "bad.xml");
            File.WriteAllText(good, Env.Message("LicenseQuery", "<Note>c5</Note>"));
            // Without Metadata this file fails the schema, as in the broker's own tests.
            File.WriteAllText(bad, "<BrokerMessage xmlns='http://compass.gov/broker/1'><LicenseQuery/></BrokerMessage>");
            using (Child subscriber = new Child("BrokerExample.exe", "c5sub /compass/license"))
            {
                // Given a name and a node, the example subscribes and reports it before anything
                // is published.
                Assert.True(subscriber.WaitFor("Subscribed to /compass/license"), subscriber.Output);
                using (Child publisher = new Child("BrokerExample.exe", "c5pub " + good + " " + bad))
                {
                    // The subscriber prints node, service type and the whole message; the
                    // publisher reports the schema failure of the bad file.
                    Assert.True(subscriber.WaitFor("/compass/license LicenseQuery: <BrokerMessage"), subscriber.Output);
                    Assert.Contains("<Note>c5</Note>", subscriber.Output);
                    Assert.True(publisher.WaitFor("Schema validation failed"), publisher.Output);
                }
            }
        }
    }
}
