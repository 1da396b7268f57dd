using NLog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Xml;
using BarcodeParser;

namespace gov.compass.broker.manager.Processors
{
	/// <summary>
	/// Queues barcode requests from the broker and drives a serial scanner for each one, raising
	/// DataReceived with the parsed result.
	/// </summary>
	public class BarcodeProcessor: IProcessor
	{
		private static readonly Logger myLog = LogManager.GetCurrentClassLogger();

		public event BarcodeScannedEventHandler DataReceived;
		public delegate void BarcodeScannedEventHandler(object sender, BarcodeScannedEventArgs e);
		
		/// <summary>
		/// Static and manual-reset: ScanData resets it before each scan and waits until it is Set.
		/// </summary>
		static ManualResetEvent myEvent = new ManualResetEvent(false);

		/// <summary>
		/// Start attaches ScannerPort_DataReceived to this port's DataReceived.
		/// </summary>
		private SerialPort ScannerPort = new SerialPort();
		private String BarcodeString = null;
		private delBarcodeInfo retBarcodeInfoEvent = null;
		private int myPortNumber;
		static BarcodeProcessor myProcessor; 
		
		//Queue thread stuff
		Thread myQueueThread;
		bool myQueueThreadLoop;
		Queue<string> myMessageQueue;
		object myQueueSyncRoot = new object();
		AutoResetEvent myQueueEvent;
		String myCurrentMessage;


		/// <summary>
		/// Opens the scanner port, sends the activate command, then blocks until a scan completes
		/// or the port fails, and myEvent is set.
		/// </summary>
		public void ScanData(int PortNumber)
		{
			BarcodeString = null;
			myEvent.Reset();

			OpenPort(PortNumber);

			myEvent.WaitOne();

		}

		private void OpenPort(int PortNumber)
		{
			try
			{
				// Port is closed first because PortName cannot be changed while the port is open.
				ScannerPort.Close();
			}
			catch (Exception)
			{
			}

			ScannerPort.PortName = "COM" + PortNumber.ToString();

			// Open, discard and activate failures are logged and end the scan, so ScanData does
			// not wait on myEvent with no scan coming.
			try
			{
				ScannerPort.Open();

				ScannerPort.DiscardInBuffer();

				ActivateScanner();
			}
			catch (Exception ex)
			{
				myLog.ErrorException("Unable to start the scanner on " + ScannerPort.PortName, ex);
				myEvent.Set();
			}


		}

		public void ClosePort(int PortNumber)
		{
			try
			{
				ScannerPort.Close();
			}
			catch (Exception)
			{
			}

			ScannerPort.PortName = "COM" + PortNumber.ToString();

			try
			{
				ScannerPort.Close();
				ScannerPort.DiscardInBuffer();
			}
			catch (Exception)
			{
			}


		}


		private void ActivateScanner()
		{

			// Writes the decimal text "303" to the scanner as the activation command.
			String Message = System.Convert.ToString(303);
			ScannerPort.Write(Message);


		}


		/// <summary>
		/// Adds each chunk to BarcodeString and, once no more bytes are waiting, hands the whole
		/// string on, releases ScanData and closes the port.
		/// </summary>
		private void ScannerPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			string data = ScannerPort.ReadExisting();

			BarcodeString = BarcodeString + data;

			// More bytes pending means the scan is still arriving; the next DataReceived call
			// keeps appending.
			if (ScannerPort.BytesToRead > 0)
               return;

			try
			{
				if (retBarcodeInfoEvent != null)  //the data is done. 
					retBarcodeInfoEvent(BarcodeString);
			}
			catch (Exception ex)
			{
				myLog.ErrorException("Error processing scanned data", ex);
			}
			finally
			{
				//If we reach here, it read the entire data, so leave. 
				myEvent.Set();

				ScannerPort.Close();
			}

		}
		
		/// <summary>
		/// Picks the parser by whether the current broker message text contains "Vehicle" or
		/// "Person"; anything else sends an empty dataset with ScanType.Unknown.
		/// </summary>
		private void BarcodeScanned(string BarcodeData)
		{
			dsBarcode BarcodeDS = new dsBarcode();

			ScanType scanType = ScanType.Unknown;

			if (myCurrentMessage.Contains("Vehicle"))
			{
				BarcodeDS.Vehicle.Merge(ParseVehicle(BarcodeData));
				scanType = ScanType.Vehicle;
			}
			else if (myCurrentMessage.Contains("Person"))
			{
				BarcodeDS.Person.Merge(ParsePerson(BarcodeData));
				scanType = ScanType.Person;
			}

			OnDataReceived(BarcodeDS, scanType);
		}

		#region Events

		protected virtual void OnDataReceived(dsBarcode ScanData, ScanType Type_Of_Scan)
		{
			BarcodeScannedEventArgs myArgs = new BarcodeScannedEventArgs();


			myArgs.BarcodeData = ScanData;
			myArgs.ScanType = Type_Of_Scan;

			// Throws NullReferenceException when no handler is subscribed to DataReceived.
			DataReceived(this, myArgs);

		}

		public static dsBarcode.PersonDataTable ParsePerson(string BarcodeData)
		{
			clsBarcode Barcode = new clsBarcode();
			return Barcode.ParsePerson(BarcodeData);
		}
		

		public static dsBarcode.VehicleDataTable ParseVehicle(string BarcodeData)
		{
			clsBarcode Barcode = new clsBarcode();
			return Barcode.ParseVehicle(BarcodeData);
		}



		#endregion BarcodeParser interaction


		#region IProcessor
		/// <summary>
		/// Loops while myQueueThreadLoop is true, waiting on myQueueEvent while the queue is empty.
		/// ScanData runs after the lock is released, so ProcessMessage does not wait for the scan.
		/// </summary>
		private void Run()
		{
			while (myQueueThreadLoop)
			{
				bool scan = false;
				lock (myQueueSyncRoot)
				{
					// myCurrentMessage is set only here, and read by BarcodeScanned.
					if (myMessageQueue.Count > 0)
					{
						myCurrentMessage = myMessageQueue.Dequeue();
						scan = myCurrentMessage != null;
					}
				}
				if (scan)
				{
					ScanData(myPortNumber);	
				}
				else
				{
					myQueueEvent.WaitOne(800);
				}
			}
		}

		/// <summary>
		/// Reads the scanner COM port number from Settings.config, then starts the background queue
		/// thread. int.Parse throws on a missing or non-numeric value, before the thread starts.
		/// </summary>
		public void Start()
		{
			string configLocation = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\CoMPASS\manager\Settings.config";

			//Read settings from config file (could put static definition in Processor class)
			//Read comm port
			XmlDocument xD = new XmlDocument();
			xD.Load(configLocation);

			myPortNumber = int.Parse(xD.SelectSingleNode("/settings/BarcodeScannerPort").InnerText);

			//add event to process what is scanned
			this.retBarcodeInfo += new delBarcodeInfo(BarcodeScanned);
			ScannerPort.DataReceived += new SerialDataReceivedEventHandler(ScannerPort_DataReceived);

			//Do queue stuff
			myQueueThreadLoop = true;
			myMessageQueue = new Queue<string>();
			myQueueEvent = new AutoResetEvent(true);
			myQueueThread = new Thread(this.Run);
			// Background thread, so it does not keep the process alive once the foreground threads
			// end.
			myQueueThread.IsBackground = true;
			myQueueThread.Start();

		}

		/// <summary>
		/// Clears the loop flag, closes the port and releases a ScanData blocked on myEvent.
		/// </summary>
		public void Shutdown()
		{
			//stop the queue
			myQueueThreadLoop = false;
			ClosePort(myPortNumber);
			myEvent.Set();
		}
		
		#endregion

		#region IProcessor Members

		/// <summary>
		/// Throws NullReferenceException if called before Start has created the queue.
		/// </summary>
		public void ProcessMessage(string message)
		{
			lock (myQueueSyncRoot)
			{
				myMessageQueue.Enqueue(message);
				myQueueEvent.Set();
			}
		}

		#endregion

		/// <summary>
		/// Lazy singleton without locking; two threads racing could create two processors.
		/// </summary>
		public static BarcodeProcessor GetInstance()
		{
			if (myProcessor == null)
				myProcessor = new BarcodeProcessor();

			return myProcessor;
		}

		public delegate void delBarcodeInfo(string BarcodeData);
		public event delBarcodeInfo retBarcodeInfo
		{
			add
			{
				this.retBarcodeInfoEvent += value;
			}
			remove
			{
				this.retBarcodeInfoEvent -= value;
			}
		}
	}
}
