/*
 * Drives the manager's BarcodeProcessor singleton end to end through the broker. Request publishes
 * a BarcodeRequest from a logged-in client and waits, by reflection on the private
 * myCurrentMessage, until the processor has taken it. Scan then calls the private
 * retBarcodeInfoEvent delegate with scanner text and sets the static myEvent to end the scan. Each
 * test subscribes to /compass/license before scanning, then checks the published DriversLicense,
 * its absence, the manager log or the DataReceived event. All tests share the processor and the
 * "compass" fixture, so every scan must be ended and every handler removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using agsXMPP.Xml.Dom;
using gov.compass.broker.client.Messages;
using gov.compass.broker.manager.Processors;
using Xunit;

namespace CompassTests
{
    /// <summary>
    /// Mono cannot open a pty as a SerialPort nor raise its DataReceived, so these tests start
    /// where the scanner's text is handed on; the request, the parse, the licence and the broker
    /// are the real ones.
    /// </summary>
    [Collection("compass")]
    public class BarcodeTests
    {
        /// <summary>
        /// One set of flags reaches the instance fields myCurrentMessage and retBarcodeInfoEvent as
        /// well as the static myEvent.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private readonly CompassFixture myFixture;

        public BarcodeTests(CompassFixture fixture)
        {
            myFixture = fixture;
        }

        private static string Licence(string state)
        {
            // Each element starts with its three-letter ID, and the person test expects the
            // values. For example, DAQT64235789 gives licence number T64235789, and DBB03071980
            // gives the birthdate 7 March 1980 in MMDDYYYY order. The state is spliced into DAJ.
            return "@\n\u001e\rANSI 636000080002DL00410278ZV03190008DLDAQT64235789\nDCSSAMPLE\nDDEN\nDACJANE\nDDFN\nDADQ\nDDGU\n" +
                "DCAD\nDCBNONE\nDCDNONE\nDBD03012022\nDBB03071980\nDBA03072030\nDBC2\nDAYBRO\nDAU064 in\nDAG123 MAIN ST\n" +
                "DAIRICHMOND\nDAJ" + state + "\nDAK232190000\nDCF1234567890\nDCGUSA\nDCLW\nDDAF\nDDB01012020\nDDK1\r";
        }

        /// <summary>
        /// Publishes a BarcodeRequest and waits until the manager's barcode processor took it from
        /// its queue.
        /// </summary>
        private static void Request(string kind, string id)
        {
            using (XmppClient p = XmppClient.LoggedIn("m6p"))
            {
                p.Publish(Env.Message("BarcodeRequest", "<ScanType>" + kind + "</ScanType><RequestId>" + id + "</RequestId>"));
            }
            // Request returns only once the processor's current message holds this id, so the text
            // that Scan feeds next goes to this request and not to an earlier one.
            FieldInfo current = typeof(BarcodeProcessor).GetField("myCurrentMessage", Hidden);
            // The ?? "" keeps Contains from failing while no message is current.
            Assert.True(Env.WaitUntil(() => (current.GetValue(BarcodeProcessor.GetInstance()) as string ?? "").Contains(id), 10));
        }

        /// <summary>
        /// Requests a scan, then does what ScannerPort_DataReceived does with the port's text:
        /// hands it to retBarcodeInfo and ends the scan.
        /// </summary>
        private static void Scan(string kind, string id, string barcode)
        {
            BarcodeProcessor processor = BarcodeProcessor.GetInstance();
            Request(kind, id);
            // The finally sets myEvent even when the delegate throws, so the processor's scan ends
            // and it does not keep waiting for port text that will never come.
            try
            {
                ((BarcodeProcessor.delBarcodeInfo)typeof(BarcodeProcessor).GetField("retBarcodeInfoEvent", Hidden).GetValue(processor))(barcode);
            }
            finally
            {
                ((ManualResetEvent)typeof(BarcodeProcessor).GetField("myEvent", Hidden).GetValue(null)).Set();
            }
        }

        [Fact]
        public void A_person_scan_is_published_as_a_drivers_license()
        {
            using (XmppClient s = XmppClient.LoggedIn("m6person"))
            {
                // Subscribing before the scan ensures the publication cannot slip past unseen.
                s.Subscribe("/compass/license");
                Scan("Person", "m6-1", Licence("VA"));
                Element message = s.NextEvent("/compass/license", 10);
                Assert.NotNull(message);

                // ToString writes the whole stanza as XML with its namespaces declared, which is
                // the text Deserialize is given.
                DriversLicense dl = DriversLicense.Deserialize(message.ToString());
                Assert.Equal("CompassManager", dl.Metadata.SourceSystemName);
                Assert.Equal("T64235789", dl.LicenseInformation.LicenseNumber);
                Assert.Equal("JANE", dl.DriverName.PersonGivenName);
                Assert.Equal("Q", dl.DriverName.PersonMiddleName);
                Assert.Equal("SAMPLE", dl.DriverName.PersonSurName);
                Assert.Equal(new DateTime(1980, 3, 7), dl.PersonBirthdate);
                Assert.Equal(new DateTime(2030, 3, 7), dl.LicenseInformation.ExpirationDate);
                Assert.Equal(PersonSexCode.F, dl.PersonSexCode);
                Assert.Equal(PersonRaceCode.W, dl.PersonRaceCode);
                Assert.Equal(IdentificationJurisdictionNCICLSTACode.VA, dl.Address.State);
                Assert.Equal("123 MAIN ST", dl.Address.Street1);
                Assert.Equal("RICHMOND", dl.Address.City);
                Assert.Equal("8", dl.LicenseInformation.AAMVAVersionNumber);
                Assert.Equal("U", dl.LicenseInformation.MiddleNameTruncation);
                Assert.False(dl.LicenseInformation.Under21);
            }

            // Where the scanner's port does not open, the scan ends with its error and the next
            // request is taken in turn.
            Request("Person", "m6-1b");
            // m6-1c can only be taken once the m6-1b scan has ended, so this wait also shows that
            // the port error did not stall the queue.
            Request("Person", "m6-1c");
            Assert.True(myFixture.ManagerLogged("Unable to start the scanner on COM9"));
        }

        /// <summary>
        /// The CPU ticks (utime and stime of /proc) that each thread of this process has taken.
        /// </summary>
        private static Dictionary<string, long> ThreadTicks()
        {
            // Lists one directory per thread under /proc/self/task and keys each thread's CPU
            // ticks by that directory's name, the thread id.
            return Directory.GetDirectories("/proc/self/task").ToDictionary(Path.GetFileName, task =>
            {
                try
                {
                    // Splitting at ')' skips the command name. The rest begins with a space, so
                    // fields[0] is empty and index k holds stat field k+2. That makes fields[12]
                    // utime (field 14) and fields[13] stime (field 15).
                    string[] fields = File.ReadAllText(task + "/stat").Split(')')[1].Split(' ');
                    return long.Parse(fields[12]) + long.Parse(fields[13]);
                }
                catch (IOException)
                {
                    // A thread that ends between the listing and the read gives an IOException and
                    // counts as 0.
                    return 0L;
                }
            });
        }

        [Fact]
        public void The_queue_thread_waits_while_no_request_is_queued()
        {
            Request("Person", "m6-4");
            Dictionary<string, long> before = ThreadTicks();
            Thread.Sleep(2000);
            // Only threads that existed before the sleep are compared. At the 100 ticks a second
            // that the message assumes, a thread busy for all two seconds takes about 200 ticks,
            // so the bound is half of one spinning thread.
            long most = ThreadTicks().Where(t => before.ContainsKey(t.Key)).Max(t => t.Value - before[t.Key]);
            Assert.True(most < 100, "A thread took " + most + " ticks of 200 in two seconds");
        }

        [Fact]
        public void A_vehicle_scan_is_parsed_and_not_published()
        {
            BarcodeScannedEventArgs scanned = null;
            // Keeps the last event the processor raises, so the parsed vehicle can be checked
            // after the scan.
            BarcodeProcessor.BarcodeScannedEventHandler handler = (sender, e) => scanned = e;
            BarcodeProcessor.GetInstance().DataReceived += handler;
            try
            {
                using (XmppClient s = XmppClient.LoggedIn("m6vehicle"))
                {
                    s.Subscribe("/compass/license");
                    Scan("Vehicle", "m6-2", "@\n\u001e\rANSI 636000080002RG00410278RGVAD1FTEW1EP5JFA00001\nVAKFORD\nVAL2018\nRAMABC1234\r");
                    // Null means nothing was published within the wait, as a vehicle scan should
                    // give.
                    Assert.Null(s.NextEvent("/compass/license", 3));
                }
                Assert.Equal(ScanType.Vehicle, scanned.ScanType);
                // The VIN comes from the VAD element and the plate from RAM in the scanned text.
                Assert.Equal("1FTEW1EP5JFA00001", scanned.BarcodeData.Vehicle[0].VIN);
                Assert.Equal("ABC1234", scanned.BarcodeData.Vehicle[0].PLATE_NUMBER);
                Assert.Equal(0, scanned.BarcodeData.Person.Count);
            }
            finally
            {
                // The processor is a singleton shared by all tests, so the handler is removed even
                // when an assert fails.
                BarcodeProcessor.GetInstance().DataReceived -= handler;
            }
        }

        [Fact]
        public void A_person_whose_state_is_no_NCIC_code_is_dropped_and_logged()
        {
            using (XmppClient s = XmppClient.LoggedIn("m6quebec"))
            {
                s.Subscribe("/compass/license");
                // QC is not a member of IdentificationJurisdictionNCICLSTACode, which lists PQ, so
                // the licence is expected to be dropped and the error logged instead of published.
                Scan("Person", "m6-3", Licence("QC"));
                Assert.Null(s.NextEvent("/compass/license", 3));
                Assert.True(myFixture.ManagerLogged("Error processing Barcode data"));
            }
        }
    }
}
