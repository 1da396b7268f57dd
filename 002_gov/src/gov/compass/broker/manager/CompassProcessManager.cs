/*
 * Runs the manager as one lazily created instance that links the broker with the local GPS and
 * barcode processors. On first use of Instance, the constructor makes sure Settings.config exists
 * under the common application data folder and sets up a watcher for it. Start then calls
 * Initialize, which reads that file, connects and subscribes to the broker, and starts whichever
 * processors the settings turn on. Barcode-node messages from the broker go to BarcodeProcessor,
 * whose queue thread scans and raises DataReceived back here, and a person scan becomes a
 * DriversLicense message sent to the broker. GPS readings arrive through GPSProcessor's event and
 * go out as GPSPositionEvent messages.
 */
using gov.compass.broker.client;
using gov.compass.broker.client.Messages;
using gov.compass.broker.manager.Processors;
using NLog;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

namespace gov.compass.broker.manager
{
	public class CompassProcessManager
	{
		public bool myStopMe = false;

		/// <summary>
		/// Filled by Instance on first access; its constructor runs at that moment.
		/// </summary>
		private static CompassProcessManager myProcessor;
		/// <summary>
		/// Set by SetConfiguration before the watcher setup and Initialize read it.
		/// </summary>
		private static String myConfigLocation;
		private FileSystemWatcher myConfigMonitor;
		private Thread myMainThread;
		/// <summary>
		/// Cleared by Shutdown; MainLoop checks it every two seconds.
		/// </summary>
		private bool myKeepRunning;

		object myQueueSyncRoot = new object(); 

		
		private static readonly Logger myLog = LogManager.GetCurrentClassLogger();


		/// <summary>
		/// Private, so instances come only from Instance. SetConfiguration must run first: it fills
		/// myConfigLocation and creates its folder, and the FileSystemWatcher constructor throws if
		/// that folder does not exist.
		/// </summary>
		private CompassProcessManager()
		{
			SetConfiguration();

			//Need to start a FileSystemWatcher here to monitor the configuration file;
			SetConfigurationFileWatcher();

		}
		
		private void configMonitor_Changed(object sender, FileSystemEventArgs e)
		{
		}

		/// <summary>
		/// Copies the installed Settings.config into the shared data folder only when no copy is
		/// there, so an edited copy is kept. The install folder comes from the InstallPath value
		/// under HKLM Software\CoMPASS\Manager.
		/// </summary>
		private void SetConfiguration()
		{
			
			try
			{
				//Set the configuration file based on the CommonAppData and install location for the manager
				myConfigLocation = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\CoMPASS\manager\Settings.config";

				//If the file doesnt exist in the data folder, make it
				if (!Directory.Exists(Path.GetDirectoryName(myConfigLocation)))
					Directory.CreateDirectory(Path.GetDirectoryName(myConfigLocation));


				//If the configuration doesnt exist in the data folder, copy it from 
				if (!File.Exists(myConfigLocation))
					File.Copy(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\CoMPASS\Manager").GetValue("InstallPath").ToString() + @"\Settings.config", myConfigLocation);
			}
			catch (Exception ex)
			{
				// A missing registry key or source file ends up here; the manager keeps going, and
				// Initialize's XmlDocument.Load then fails on the absent file.
				myLog.ErrorException("Error setting configuration", ex);
			}
		}


		/// <summary>
		/// Watches only last-write changes to the settings file's own name in its folder and sends
		/// them to configMonitor_Changed.
		/// </summary>
		private void SetConfigurationFileWatcher()
		{
			myConfigMonitor = new FileSystemWatcher(Path.GetDirectoryName(myConfigLocation));
			myConfigMonitor.NotifyFilter = NotifyFilters.LastWrite;
			myConfigMonitor.Filter = Path.GetFileName(myConfigLocation);
			myConfigMonitor.Changed += new FileSystemEventHandler(configMonitor_Changed);
		}

		/// <summary>
		/// Connects to the broker, subscribes to the barcode and GPS nodes, starts the GPS
		/// processor when UseGPS is "True" and the barcode processor when UseBarcode is "True",
		/// and starts the keep-alive thread. Any exception is logged and leaves the manager partly
		/// started.
		/// </summary>
		private void Initialize()
		{
			try
			{
				BrokerConnectionManager bcm = BrokerConnectionManager.GetInstance();

				//Start Broker
				if (!bcm.Installed)
				{
					// Without an installed broker nothing is connected or started; Shutdown still
					// runs to clear myKeepRunning and stop both processors.
					myLog.Error("CoMPASS not installed");
					this.Shutdown();
					return;
				}

				XmlDocument xD = new XmlDocument();
				// Reads the copy prepared by SetConfiguration. Each setting below is the text of
				// an element under /settings; a missing element gives a null node, and the
				// NullReferenceException is caught below.
				xD.Load(myConfigLocation);

				//If it is installed, connect with the broker's password from the settings.
				bcm.Connect("CompassManager", xD.SelectSingleNode("/settings/BrokerPassword").InnerText);

				//Subscribe to nodes
				bcm.SubscribeToNode("/compass/barcode");
				bcm.SubscribeToNode("/compass/gps");

				// Incoming broker messages go to myManager_MessageReceived, which acts only on the
				// barcode node.
				bcm.MessageReceived += new BrokerMessageReceivedEvent(myManager_MessageReceived);

				// Exact, case-sensitive match: "true" or "TRUE" leaves GPS off.
				if ( xD.SelectSingleNode("/settings/UseGPS").InnerText =="True")
				{
					//Initialize the GPS processor
					GPSProcessor.Instance.Start();
					//Subscribe to the GPS event
					GPSProcessor.Instance.DataReceived += new GPSDataReceivedEventHandler(CompassManagerProcessor_GPSDataReceived);
				}
				// The same exact match as UseGPS; the barcode node is already subscribed to above.
				if (xD.SelectSingleNode("/settings/UseBarcode").InnerText =="True")
				{
					//Initialize the barcode processor
					BarcodeProcessor.GetInstance().Start();
					//Subscribe to the barcode event
					BarcodeProcessor.GetInstance().DataReceived += new BarcodeProcessor.BarcodeScannedEventHandler(CompassManagerProcessor_BarcodeDataReceived);
				}

				// Initialize can run again through Start; an earlier main thread is aborted before
				// a new one replaces it.
				if(myMainThread != null)
					myMainThread.Abort();

				myMainThread = new Thread(this.MainLoop);
				// Set before the thread starts, so MainLoop's first check sees true and the thread
				// does not exit at once.
				myKeepRunning = true;
				myMainThread.Start();					
			}


			catch (Exception e)
			{
				myLog.ErrorException("Init error: ", e); 
			}
			
		}

		/// <summary>
		/// Keeps a foreground thread alive while myKeepRunning is true, waking every 2000 ms; after
		/// Shutdown clears the flag it logs and exits within about two seconds.
		/// </summary>
		private void MainLoop()
		{
			myLog.Info("Starting main loop");

			while (myKeepRunning)
			{
				System.Threading.Thread.Sleep(2000);
			}
			myLog.Info("Ending main loop");
		}
		
		/// <summary>
		/// Turns one GPS reading into a GPSPositionEvent and sends it; any failure is logged and
		/// that reading is dropped.
		/// </summary>
		private void CompassManagerProcessor_GPSDataReceived(object sender, GPSDataReceivedEventArgs e)
		{
			try
			{
				GPSPositionEvent message = new GPSPositionEvent();
				message.Bearing = e.Bearing;
				// Enum.IsDefined with a string matches member names exactly, so a fix type with no
				// matching FixType name leaves message.FixType unset instead of throwing in
				// Enum.Parse.
				if (e.FixType != null && Enum.IsDefined(typeof(FixType), e.FixType))
					message.FixType = (FixType)Enum.Parse(typeof(FixType), e.FixType);
				message.GPSTime = e.GPSTime;
				message.Point = new Point();
				// Numbers are turned to text with the invariant culture, so the decimal separator
				// is always a dot.
				message.Point.Elevation = e.Elevation.ToString(CultureInfo.InvariantCulture);
				message.Point.Latitude = e.Latitude.ToString(CultureInfo.InvariantCulture);
				message.Point.Longitude = e.Longitude.ToString(CultureInfo.InvariantCulture);
				message.Satellites = e.Satellites.ToString();
				// Speed is left unset when the reading has none.
				if (e.Speed.HasValue)
				{
					message.Speed = e.Speed.Value.ToString(CultureInfo.InvariantCulture);
				}

				BrokerConnectionManager.GetInstance().SendBrokerMessage(message);
			}
			catch (Exception ex)
			{
				myLog.ErrorException("Error procesing GPS data", ex);
			}

		}
		
		
		/// <summary>
		/// Only Person scans produce a message; any other ScanType, or a Person scan with no rows,
		/// sends nothing.
		/// </summary>
		private void CompassManagerProcessor_BarcodeDataReceived(object sender, BarcodeScannedEventArgs e)
		{
			try
			{
				if (e.ScanType == ScanType.Person)
				{
					if (e.BarcodeData.Person.Count > 0) //Should always happen at this call;
					{
						// Only the first Person row is used.
						BarcodeParser.dsBarcode.PersonRow p = e.BarcodeData.Person[0];
						DriversLicense dl = new DriversLicense();
						dl.Address = new Address();
						dl.Address.City = p.CITY;
						dl.Address.Country = p.COUNTRY;
						dl.Address.PostalCode = p.POSTAL_CODE;
						// Enum.Parse throws when STATE is not an
						// IdentificationJurisdictionNCICLSTACode member name or number; the catch
						// below logs it and no message is sent. RACE and GENDER are parsed the
						// same way further down.
						dl.Address.State = (IdentificationJurisdictionNCICLSTACode)Enum.Parse(typeof(IdentificationJurisdictionNCICLSTACode), p.STATE);
						dl.Address.Street1 = p.STREET_1;
						dl.Address.Street2 = p.STREET_2;
						dl.DriverAlternateName = new DriverAlternateName();
						dl.DriverAlternateName.PersonFullName = p.ALIAS_NAME;
						dl.DriverAlternateName.PersonGivenName = p.ALIAS_FIRST_NAME;
						dl.DriverAlternateName.PersonMiddleName = p.ALIAS_MIDDLE_NAME;
						// The alternate name's prefix and, below, the driver's full name are
						// always empty strings, not values from the row.
						dl.DriverAlternateName.PersonNamePrefix = "";
						dl.DriverAlternateName.PersonNameSuffix = p.ALIAS_SUFFIX;
						dl.DriverAlternateName.PersonSurName = p.ALIAS_LAST_NAME;
						dl.DriverName = new DriverName();
						dl.DriverName.PersonFullName = "";
						dl.DriverName.PersonGivenName = p.FIRST_NAME;
						dl.DriverName.PersonMiddleName = p.MIDDLE_NAME;
						dl.DriverName.PersonNamePrefix = p.NAME_PREFIX;
						dl.DriverName.PersonNameSuffix = p.NAME_SUFFIX;
						dl.DriverName.PersonSurName = p.LAST_NAME;
						dl.LicenseInformation = new LicenseInformation();
						dl.LicenseInformation.AAMVAVersionNumber = p.AAMVA_VERSION_NUMBER.ToString();
						dl.LicenseInformation.AuditInformation = p.AUDIT_INFORMATION;
						dl.LicenseInformation.CardRevisionDate = p.CARD_REVISION_DATE;
						dl.LicenseInformation.CommercialVehicleCodes = p.COMMERCIAL_VEHICLE_CODES;
						dl.LicenseInformation.ComplianceType = p.COMPLIANCE_TYPE;
						dl.LicenseInformation.DocumentDiscriminator = p.DOCUMENT_DISCRIMINATOR;
						dl.LicenseInformation.EndorsementCode = p.ENDORSEMENT_CODE;
						dl.LicenseInformation.EndorsementText = p.ENDORSEMENT_DESCRIPTION;
						dl.LicenseInformation.ExpirationDate = p.EXPIRATION_DATE;
						dl.LicenseInformation.FamilyNameTruncation = p.FAMILY_NAME_TRUNCATION.ToString();
						dl.LicenseInformation.FirstNameTruncation = p.FIRST_NAME_TRUNCATION.ToString();
						dl.LicenseInformation.HazmatEndorsementExpirationDate = p.HAZMAT_ENDORSEMENT_EXPIRATION_DATE;
						dl.LicenseInformation.InventoryControlNumber = p.INVENTORY_CONTROL_NUMBER;
						dl.LicenseInformation.IssueDate = p.ISSUE_DATE;
						dl.LicenseInformation.LicenseNumber = p.LICENSE_NUMBER;
						dl.LicenseInformation.LimitedDurationDocumentIndicator = p.LIMITED_DURATION_DOCUMENT_INDICATOR;
						dl.LicenseInformation.MiddleNameTruncation = p.MIDDLE_NAME_TRUNCATION.ToString();
						dl.LicenseInformation.PermitQuantity = p.NUMBER_OF_DUPLICATES;
						dl.LicenseInformation.RestrictionDescription = p.RESTRICTION_CODE_DESCRIPTION;
						dl.LicenseInformation.Restrictions = p.RESTRICTION_CODE;
						dl.LicenseInformation.Under18 = p.UNDER_18;
						dl.LicenseInformation.Under21 = p.UNDER_21;
						dl.LicenseInformation.VehicleClassCode = p.VEHICLE_CLASS_CODE;
						dl.LicenseInformation.VehicleClassDescription = p.VEHICLE_CLASS_DESCRIPTION;
						dl.LicenseInformation.WeightRange = p.WEIGHT_RANGE;
						dl.Metadata = new Metadata();
						// Every message carries the fixed CoMPASSID "ID0" and the broker's
						// SystemName as its source.
						dl.Metadata.CoMPASSID = "ID0";
						dl.Metadata.SourceSystemName = gov.compass.broker.client.BrokerConnectionManager.GetInstance().SystemName;
						dl.PersonBirthdate = p.DATE_OF_BIRTH;
						dl.PersonBirthLocation = p.PLACE_OF_BIRTH;
						dl.PersonEyeColorCode = p.EYE_COLOR;
						dl.PersonHairColorCode = p.HAIR_COLOR;
						dl.PersonHeightMeasure = p.HEIGHT;
						dl.PersonMedicalDescriptionText = p.MEDICAL_INDICATOR;
						dl.PersonOrganDonorCode = p.ORGAN_DONOR;
						dl.PersonRaceCode = (PersonRaceCode)Enum.Parse(typeof(PersonRaceCode), p.RACE);
						dl.PersonResidentCode = p.NON_RESIDENT_INDICATOR;
						dl.PersonSexCode = (PersonSexCode)Enum.Parse(typeof(PersonSexCode), p.GENDER);
						dl.PersonSSNIdentification = p.SOCIAL_SECURITY_NUMBER;
						dl.PersonWeightMeasure = p.WEIGHT;

						// Reached only if every field above was set without an exception.
						BrokerConnectionManager.GetInstance().SendBrokerMessage(dl);
                    }
				}
			}
			catch (Exception ex)
			{
				myLog.ErrorException("Error processing Barcode data", ex);
			}
		}
			
		/// <summary>
		/// A /compass/barcode message is queued by BarcodeProcessor.ProcessMessage and scanned
		/// later on its queue thread, where the message text picks Vehicle or Person parsing. The
		/// node check is an ordinal, case-sensitive Equals, so messages on other nodes, including
		/// /compass/gps, are ignored.
		/// </summary>
		void myManager_MessageReceived(string node, string type, string message)
		{
			try
			{

				if (node.Equals("/compass/barcode"))
				{
					BarcodeProcessor.GetInstance().ProcessMessage(message);
				}
			}
			catch (Exception ex)
			{
				myLog.ErrorException("Error processing broker mesage received", ex);
			}

		}

		/// <summary>
		/// Created on first access; that first call also prepares the settings file.
		/// </summary>
		public static CompassProcessManager Instance
		{
			get
			{
				if (myProcessor == null)
					myProcessor = new CompassProcessManager();

				return myProcessor;
			}
		}


		#region Startup and Shutdown


		/// <summary>
		/// Clearing myKeepRunning lets MainLoop end after its current sleep, and BarcodeProcessor's
		/// Shutdown releases a scan waiting on its event. Both processors' Shutdown is called
		/// whether or not Initialize started them, and an exception from the barcode one skips the
		/// GPS shutdown.
		/// </summary>
		internal void Shutdown()
		{
			try
			{
                myLog.Info("Shutting down");
				
				myKeepRunning = false;

				BarcodeProcessor.GetInstance().Shutdown();

				//Stop GPS
				GPSProcessor.Instance.Shutdown();
                myLog.Info("Shutting down complete");
			}
			catch (Exception ex)
			{
				myLog.ErrorException("Error shutting down", ex);
			}
			
		}
		
		
		/// <summary>
		/// Initialize logs its own failures, so this catch only sees what gets past them.
		/// </summary>
		internal void Start()
		{
			myLog.Info("Starting CoMPASS Manager");
			
			try
			{
				Initialize();
			}
			catch (Exception ex)
			{
				myLog.ErrorException("Error starting", ex);
			}

		}
		#endregion

	}
	
}
