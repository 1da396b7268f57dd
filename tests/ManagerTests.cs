/*
 * Runs the installed manager, extra broker and manager processes and the in-process GPSManager
 * against NMEA input and checks what reaches the broker's gps node, the UDP replicators and the
 * console. Tests with no ManagerRun use the fixture's long-running manager, its GPS UDP port and
 * its replica sockets. ManagerRun starts a separate broker, then swaps the shared settings file
 * before starting a separate manager, and restores that file on disposal. Positions are read back
 * as XMPP event elements through the Text and Number helpers.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using agsXMPP.Xml.Dom;
using org.fentetix.cmcf.gis;
using Xunit;

namespace CompassTests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests never overlap on
    /// the shared manager, its replica sockets or its settings file.
    /// </summary>
    [Collection("compass")]
    public class ManagerTests
    {
        private const string GGA = "$GPGGA,232412.00,3845.43789,N,09512.59416,W,2,07,3.79,236.4,M,-22.7,M,,0000*71\r\n";
        private const string RMC = "$GPRMC,161229.487,A,3723.2475,N,12158.3416,W,0.13,309.62,120598,,*10\r\n";
        private const string GSA = "$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39\r\n";
        private const string VTG = "$GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48\r\n";
        private const string GGA_NO_FIX = "$GPGGA,232413.00,,,,,0,00,,,M,,M,,*66\r\n";
        private const string RMC_VOID = "$GPRMC,161230.000,V,,,,,,,120598,,*10\r\n";

        private readonly CompassFixture myFixture;

        public ManagerTests(CompassFixture fixture)
        {
            myFixture = fixture;
        }

        /// <summary>
        /// Gives null for an absent child element, so a test can assert that a field was left out
        /// of a position.
        /// </summary>
        private static string Text(Element position, string name)
        {
            Element e = position.SelectSingleElement(name);
            return e == null ? null : e.Value;
        }

        /// <summary>
        /// The invariant culture parses the published dot decimals whatever the process locale is.
        /// A missing element passes null to double.Parse, which throws and fails the test.
        /// </summary>
        private static double Number(Element position, string name)
        {
            return double.Parse(Text(position, name), CultureInfo.InvariantCulture);
        }

        private static string Receive(UdpClient client)
        {
            IPEndPoint from = null;
            // Ten seconds lets a missing datagram fail the test with a socket timeout rather than
            // hang it.
            client.Client.ReceiveTimeout = 10000;
            return Encoding.ASCII.GetString(client.Receive(ref from));
        }

        /// <summary>
        /// A broker and a manager run as programs of their own, with the manager's settings file
        /// replaced until they stop. The manager of this process read its settings at start.
        /// </summary>
        private sealed class ManagerRun : IDisposable
        {
            public readonly int BrokerPort = Env.FreePort();
            public readonly Child Broker;
            public readonly Child Manager;
            /// <summary>
            /// Field initializers run before the constructor body, so this captures the settings
            /// before the constructor overwrites them, and Dispose writes them back.
            /// </summary>
            private readonly string mySettings = File.ReadAllText(CompassFixture.SettingsPath);

            public ManagerRun(string settings, string workDir, string lang = null)
            {
                string registry = Env.Registry(BrokerPort);
                Broker = new Child("broker.exe", "noservice", registry);
                // The manager is started only once the broker's port accepts connections. If the
                // wait fails, the broker's output becomes the failure message.
                Assert.True(Env.WaitUntil(() => Env.Listening(BrokerPort), 20), Broker.Output);
                // The new settings go in before the manager starts because the manager reads them
                // only at start.
                File.WriteAllText(CompassFixture.SettingsPath, settings);
                Manager = new Child("CompassManager.exe", "noservice", registry, workDir, lang);
            }

            public void Dispose()
            {
                // Processes stop in the reverse of their start order, and the settings are
                // restored only after the manager that read them has exited.
                Manager.Dispose();
                Broker.Dispose();
                File.WriteAllText(CompassFixture.SettingsPath, mySettings);
            }
        }

        [Fact]
        public void Starts_from_the_installed_settings_and_joins_the_broker_only_where_it_is_installed()
        {
            Assert.Equal(File.ReadAllText(Path.Combine(myFixture.InstallDir, "Settings.config")), File.ReadAllText(CompassFixture.SettingsPath));
            Assert.True(Env.BrokerLogged("Subscribed:compassmanager To Node:/compass/barcode"));
            Assert.True(Env.BrokerLogged("Subscribed:compassmanager To Node:/compass/gps"));
            Assert.True(myFixture.ManagerLogged("Starting main loop"));

            // A manager pointed at an empty temporary directory reports that it is not installed
            // and then shuts down on its own.
            using (Child manager = new Child("CompassManager.exe", "noservice", Env.TempDir()))
            {
                Assert.True(manager.WaitFor("CoMPASS not installed"), manager.Output);
                Assert.True(manager.WaitFor("Shutting down complete"), manager.Output);
            }
        }

        [Fact]
        public void NMEA_by_UDP_becomes_a_GPS_position_on_the_gps_node()
        {
            using (XmppClient s = XmppClient.LoggedIn("m2s"))
            {
                s.Subscribe("/compass/gps");

                // Both sentences travel in one datagram, and the first event carries the GGA's
                // fields: it has FixType but no Speed.
                Env.SendUdp(myFixture.GpsPort, GGA + RMC);
                Element gga = s.NextEvent("/compass/gps", 10);
                // 3845.43789 N is 38 degrees plus 45.43789/60 minutes, giving 38.757298. The west
                // longitude 09512.59416 becomes -(95 + 12.59416/60), giving -95.209903.
                Assert.Equal(38.757298, Number(gga, "Latitude"), 4);
                Assert.Equal(-95.209903, Number(gga, "Longitude"), 4);
                // The GGA altitude of 236.4 metres is published in feet: 236.4 × 3.28084 ≈ 775.59.
                Assert.Equal(775.59, Number(gga, "Elevation"), 1);
                Assert.Equal("7", Text(gga, "Satellites"));
                // GGA fix quality 2 is published as "dgps".
                Assert.Equal("dgps", Text(gga, "FixType"));
                Assert.EndsWith("T23:24:12", Text(gga, "GPSTime"));
                Assert.Null(Text(gga, "Speed"));

                Env.SendUdp(myFixture.GpsPort, RMC);
                Element rmc = s.NextEvent("/compass/gps", 10);
                // 3723.2475 gives 37 + 23.2475/60 = 37.387458, and 12158.3416 W gives -121.97236.
                Assert.Equal(37.387458, Number(rmc, "Latitude"), 4);
                Assert.Equal(-121.97236, Number(rmc, "Longitude"), 4);
                // Speed over ground of 0.13 knots × 1.15078 ≈ 0.1496, which is miles per hour.
                Assert.Equal(0.1496, Number(rmc, "Speed"), 4);
                Assert.Equal("309.62", Text(rmc, "Bearing"));
                Assert.EndsWith("T16:12:29", Text(rmc, "GPSTime"));
                Assert.Null(Text(rmc, "FixType"));

                // A GGA without a fix leaves the RMC's position; a void RMC and a GSA give none.
                Env.SendUdp(myFixture.GpsPort, GGA_NO_FIX + RMC);
                Assert.Equal(37.387458, Number(s.NextEvent("/compass/gps", 10), "Latitude"), 4);
                Env.SendUdp(myFixture.GpsPort, GSA + RMC_VOID);
                // A three-second wait with no event shows that neither sentence published a
                // position.
                Assert.Null(s.NextEvent("/compass/gps", 3));
            }
        }

        [Fact]
        public void NMEA_from_a_serial_port_is_published_and_printed()
        {
            string dir = Env.TempDir();
            // socat links two pseudo-terminals inside dir. The manager opens COM7 as its serial
            // port, and bytes written to gps-feed arrive there.
            using (new Child("socat", "pty,raw,echo=0,link=COM7 pty,raw,echo=0,link=gps-feed", null, dir, false))
            {
                // The link must exist before the manager starts, or it has no port to open.
                Assert.True(Env.WaitUntil(() => File.Exists(Path.Combine(dir, "gps-feed")), 10));
                // In a German locale, whose decimal separator is a comma.
                using (ManagerRun run = new ManagerRun(Env.Settings("Serial", 7, "", false), dir, "de_DE.UTF-8"))
                {
                    Assert.True(run.Manager.WaitFor("Activating Serial"), run.Manager.Output);
                    using (XmppClient s = XmppClient.LoggedIn("m3s", run.BrokerPort))
                    {
                        s.Subscribe("/compass/gps");
                        using (FileStream feed = new FileStream(Path.Combine(dir, "gps-feed"), FileMode.Open, FileAccess.Write))
                        {
                            // The string's length equals its byte count because ASCII uses one
                            // byte per character.
                            feed.Write(Encoding.ASCII.GetBytes(GGA), 0, GGA.Length);
                        }
                        Element position = s.NextEvent("/compass/gps", 10);
                        Assert.NotNull(position);
                        Assert.Equal(38.757298, Number(position, "Latitude"), 4);
                        Assert.Equal(775.59, Number(position, "Elevation"), 1);
                        // The console line uses the German comma, while the published value on the
                        // node still parsed with a dot.
                        Assert.True(run.Manager.WaitFor("38,757"), run.Manager.Output);
                    }
                }
            }
        }

        [Fact]
        public void Replicators_get_the_raw_sentences_and_the_airlink_one_only_GGA_RMC_and_VTG()
        {
            IPEndPoint from = null;
            // Datagrams queued from earlier tests are drained so the next Receive returns this
            // test's output.
            foreach (UdpClient replica in new[] { myFixture.RawReplica, myFixture.AirlinkReplica })
            {
                while (replica.Available > 0) replica.Receive(ref from);
            }

            Env.SendUdp(myFixture.GpsPort, GGA + GSA + RMC + VTG);
            // The raw replica gets the datagram unchanged, and the airlink one gets it with the
            // GSA sentence removed.
            Assert.Equal(GGA + GSA + RMC + VTG, Receive(myFixture.RawReplica));
            Assert.Equal(GGA + RMC + VTG, Receive(myFixture.AirlinkReplica));
        }

        [Fact]
        public void The_monitor_restarts_a_silent_GPS()
        {
            // Nothing sends to the free port given to Airlink, so the GPS stays silent and the
            // monitor has to act.
            using (ManagerRun run = new ManagerRun(Env.Settings("Airlink", Env.FreePort(), "5", false), null))
            {
                Assert.True(run.Manager.WaitFor("GPS Monitor timer elapsed.  Restarting GPS", 30), run.Manager.Output);
                Assert.True(run.Manager.WaitFor("GPS restart complete", 60), run.Manager.Output);
                // Two activations are expected: one at start and one from the restart.
                Assert.Equal(2, Regex.Matches(run.Manager.Output, "Activating Airlink").Count);
                // The restarted GPS gets the first tick and a whole interval before the next restart.
                Assert.False(Env.WaitUntil(() => Regex.Matches(run.Manager.Output, "timer elapsed").Count > 1, 12), run.Manager.Output);
            }
        }

        [Fact]
        public void Lists_the_GPS_devices_and_their_default_settings()
        {
            // This queries the GPSManager inside the test process. Keys are device ids and values
            // are display names.
            Hashtable devices = GPSManager.Instance.GetSupportedGPSDevices();
            Assert.Equal(2, devices.Count);
            Assert.Equal("Airlink Pinpoint UDP", devices["F78881D9-7F9D-44af-A618-4D8895899074"]);
            Assert.Equal("NMEA Serial Port", devices["AD7A0278-FC44-44b7-9C34-5B86575103AF"]);

            GPSConfig udp = GPSManager.Instance.GetGPSConfigurationData("F78881D9-7F9D-44af-A618-4D8895899074");
            Assert.Equal("21005", udp.DefaultValue);
            Assert.Equal(GPSConfigValueTypes.GPSValueTypes.UDP_PORT, udp.gpsValueTypes);

            GPSConfig serial = GPSManager.Instance.GetGPSConfigurationData("AD7A0278-FC44-44b7-9C34-5B86575103AF");
            Assert.Equal("4800", serial.DefaultValue);
            Assert.Equal(GPSConfigValueTypes.GPSValueTypes.BAUD_RATE, serial.gpsValueTypes);
            Assert.NotNull(serial.Devices);

            // An unknown id still returns a config object, with no default value.
            Assert.Null(GPSManager.Instance.GetGPSConfigurationData("unknown").DefaultValue);
        }
    }
}
