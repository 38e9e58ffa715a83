using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Lanratia.DongleExtension;
using RenteLin;
using SemParserLibrary;
using Sensors.Bluetooth;

/// <summary>
/// The plug-in's start. Made on the host's UI thread with the known sensors, it opens the dongles
/// and scans with the scanning dialog showing, holds each new sensor link until the sensor reports
/// its ID, then hands the link to a new DrataDor.
/// </summary>
internal sealed class DrataDorFinder : IDisposable
{
	private const byte SCAN_COUNT = 10;

	private readonly ScanningDialogForm mDialog;
	private readonly LanratiaDongleManager mDongles;
	private readonly List<UnidentifiedConnection> mUnidentified = new List<UnidentifiedConnection>();

	public DrataDorFinder(IEnumerable<LanratiaBluetoothSensorInfo> sensors)
	{
		// The dialog comes first: it gives this thread the WinForms context that the dongles'
		// ports then post their data to.
		mDialog = new ScanningDialogForm();
		mDongles = new LanratiaDongleManager(sensors);
		mDongles.AddDeviceAddedHandler(OnDeviceAdded);
		mDongles.AddScanCompletedHandler(OnScanCompleted);
		mDongles.Start();
		mDialog.BeginInvoke(mDialog.showDelegate);
		mDongles.Scan(SCAN_COUNT);
	}

	/// <summary>
	/// Pumps the UI thread's messages until count sensors have reported their IDs or the time is
	/// up, and returns a DrataDor set up on each of their links.
	/// </summary>
	public List<DrataDor> WaitForDrataDors(int count, int timeOutMsecs)
	{
		List<DrataDor> found = new List<DrataDor>();
		int deadline = Environment.TickCount + timeOutMsecs;
		while (found.Count < count && deadline - Environment.TickCount > 0)
		{
			Application.DoEvents();
			lock (mUnidentified)
			{
				foreach (UnidentifiedConnection connection in mUnidentified.FindAll(c => c.sensor_id_event != null))
				{
					mUnidentified.Remove(connection);
					DrataDor drataDor = new DrataDor();
					drataDor.SetupWithConnection(connection.consume());
					found.Add(drataDor);
				}
			}
			Thread.Sleep(10);
		}
		return found;
	}

	public void Dispose()
	{
		mDongles.Dispose();
		lock (mUnidentified)
		{
			mUnidentified.ForEach(c => c.Dispose());
			mUnidentified.Clear();
		}
		mDialog.Dispose();
	}

	private void OnDeviceAdded(ISemConnection connection)
	{
		lock (mUnidentified)
		{
			mUnidentified.Add(new UnidentifiedConnection(connection));
		}
	}

	private void OnScanCompleted(object sender, EventArgs e)
	{
		mDialog.BeginInvoke(mDialog.hideDelegate);
	}
}
