/// <summary>
/// Carries one scan's parsed dsBarcode data and its ScanType from BarcodeProcessor.OnDataReceived
/// to DataReceived handlers.
/// </summary>
public class BarcodeScannedEventArgs
{
	private BarcodeParser.dsBarcode myBarcodeDS;
	private ScanType myScanType;

	public BarcodeParser.dsBarcode BarcodeData
    {
		get { return myBarcodeDS; }
		set { myBarcodeDS = value; }
    }

	public ScanType ScanType
    {
		get { return myScanType; }
		set { myScanType = value; }
    }

}
