/*
 * Reads a SEM file through SemParserLibrary and gathers the ECG lead-one samples into
 * mSEMChannelData, with a parallel list of their times. The constructor opens the file connection
 * and hooks the ECG event. StartSEMStream runs the decoder over the file, and OnECGDataReceived
 * appends samples. CloseSEMStream records the GSR rate, stops the decoder and closes the file.
 * GetSEMData hands out the gathered list, and Dispose clears it.
 */
using System;
using System.Collections.Generic;
using SemParserLibrary;

class SEMFileDecoder : System.IDisposable
{

	// Public Data

	public List<double> mSEMChannelData;

	public List<double> mSEMLowAccData;

	
	/// <summary>
	/// Set from the first ECG sample's time, and left at the default DateTime until a sample
	/// arrives.
	/// </summary>
	public DateTime mRecordStartTimeDate;

	public double mGSRrate;

	#region Private data

	// SEM file parsing
	SemParserLibrary.ISemConnection mSEMFileConnection;
	SemParserLibrary.SemDevice mSEMDecoder;

	List<int> mSelectedChannelsList;

    /// <summary>
    /// Holds one entry per value in mSEMChannelData, at the same index.
    /// </summary>
    private readonly List<DateTime> mECGSampleTimes = new List<DateTime>(); //Sample 256 Hz ECG Times
    private readonly List<DateTime> mSEMFileStartTimes = new List<DateTime>();
    private readonly List<DateTime> mSEMFileEndTimes = new List<DateTime>();
    private readonly List<double> mSemGsrRates = new List<double>();


	DateTime mFirstBeltSensorSampleTime = DateTime.MaxValue;
	DateTime mFirstPillTempSampleTime = DateTime.MaxValue;
	DateTime mFirstPatchTempSampleTime = DateTime.MaxValue;
	DateTime mFirstAncillaryBPSampleTime = DateTime.MaxValue;
	DateTime mFirstAncillaryNoninSampleTime = DateTime.MaxValue;
	DateTime mFirstGSRsampleTime = DateTime.MaxValue;
	DateTime mFirstWiredSPO2sampleTime = DateTime.MaxValue;
	DateTime mFirstPlethysSampleTime = DateTime.MaxValue;

	DateTime mLastPillTempSampleTime = DateTime.MinValue;
	DateTime mLastPatchTempSampleTime = DateTime.MinValue;
	DateTime mLastSysBPsampleTime = DateTime.MinValue;
	DateTime mLastDiaBPsampleTime = DateTime.MinValue;
	DateTime mLastMAPsampleTime = DateTime.MinValue ;
	DateTime mLastWirelessSPO2sampleTime = DateTime.MinValue;
	DateTime mLastWirelessPulseSampleTime = DateTime.MinValue;
	DateTime mLastGSRsampleTime = DateTime.MinValue;
	DateTime mLastWiredSPO2sampleTime = DateTime.MinValue;
	DateTime mLastPlethysSampleTime = DateTime.MinValue;

	short mLastBeltdata = 0;
	double mLastPillTempData = 0.0;
	double mLastPatchTempData = 0.0;	
	double mLastSysBPdata = 0.0;
	double mLastDiaBPdata = 0.0;
	double mLastMapBPdata = 0.0;
	double mLastWirelessSPO2data = 0.0;
	double mLastWirelessPulsedata = 0.0;
	double mLastGSRdata = 0.0;
	double mLastWiredSPO2data = 0.0;
	double mLastPlethysData = 0.0;

	int mSEMFileInd = 0;
	int mSEMChanInd = 0;

	int mECGOneDataIdx = 0;
	int mECGTwoDataIdx = 0;
	int mHighAccXdataIdx = 0;
	int mHighAccYdataIdx = 0;
	int mHighAccZdataIdx = 0;
	int mLowAccXdataIdx = 0;
	int mLowAccYdataIdx = 0;
	int mLowAccZdataIdx = 0;
	int mChestDataIdx = 0;
	int mSkinTempDataIdx = 0;
	int mPillTempDataIdx = 0;
	int mPatchTempDataIdx = 0;
	int mSysBPdataIdx = 0;
	int mDiaBPdataIdx  = 0;
	int mMapBPdataIdx = 0;
	int mWirelessSPO2dataIdx = 0;
	int mWirelessPulsedataIdx = 0;
	int mGSRDataIdx = 0;
	int mWiredSPO2dataIdx = 0;
	int mPlethysDataIdx = 0;

	int mPatchSerial = 0;
	int mPillSerial = 0;
		
	int NaNafterMissedSamps = 0;

	long mPillSampTimeDiff = 0;
	long mPatchSampTimeDiff = 0;
	long mSysSampTimeDiff = 0;
	long mDiaSampTimeDiff = 0;
	long mMapSampTimeDiff = 0;
	long mWirelessSPO2SampTimeDiff = 0;
	long mWirelessPulseSampTimeDiff = 0;
	long mGsrSampTimeDiff = 0;
	long mWiredSPO2SampTimeDiff = 0;
	double mPlethysSampTimeDiff = 0;

	long kMaxGSRPeriod16Hz;
	long kMaxGSRPeriod8Hz;
	long kMaxGSRPeriod4Hz;
	long kMaxGSRPeriod2Hz;
	double k256HzPeriodTicks;
	double k76Hz8PeriodTicks;
	long k25Hz6PeriodTicks;
	long kSummaryDataPeriodTicks;
	long kSPO2PulseDataPeriodTicks;

	#endregion

	#region Destructor and Public Methods

	/// <summary>
	/// Opens the SEM file and its decoder; StartSEMStream then collects the ECG lead-one samples.
	/// </summary>
	public SEMFileDecoder(string path) {
		this.mSEMChannelData = new List<double>();
		// The period is 10,000,000 / 256 = 39,062.5 ticks (3.90625 ms). It is kept as a double so
		// the half tick is not lost before it is multiplied by the sample index.
		this.k256HzPeriodTicks = TimeSpan.TicksPerSecond / 256.0;
		this.mSEMFileConnection = new SemParserLibrary.SemFileConnection(path);
		this.mSEMDecoder = new SemParserLibrary.SemDevice();
		// Subscribing here, before StartSEMStream, means no ECG message is missed.
		this.mSEMDecoder.ECGDataReceived += this.OnECGDataReceived;
	}

	/// <summary>
	/// Keeps each lead-one sample with its time, 3.90625 ms after the one before; the first time is
	/// the record's start.
	/// </summary>
	void OnECGDataReceived(object sender, ECGSemMessageEventArgs e) {
		for (int i = 0; i < e.Lead1.Length; i++) {
			// Only the product is truncated, so a time is never more than one tick early. For
			// example, i = 3 gives 117,187.5, which becomes 117,187 ticks after the message's
			// session time.
			DateTime sampleTime = e.SessionTime.AddTicks((long)(i * this.k256HzPeriodTicks));
			// The very first sample of the whole stream, not of each message, sets the record
			// start.
			if (this.mECGSampleTimes.Count == 0)
				this.mRecordStartTimeDate = sampleTime;
			this.mECGSampleTimes.Add(sampleTime);
			this.mSEMChannelData.Add(e.Lead1[i]);
		}
	}

	/// <summary>
	/// After this, GetSEMData returns null and any list it returned earlier is empty.
	/// </summary>
	void _Dispose() {
		if(this.mSEMChannelData != null) {
			this.mSEMChannelData.Clear();
			this.mSEMChannelData = null;
		}
	}

	protected virtual void Dispose(bool disposing) {
		if (disposing)
			_Dispose();
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The decoder is read into a local and checked for null before use.
	/// </summary>
	public void StartSEMStream() {
		SemParserLibrary.SemDevice temp = this.mSEMDecoder;
		if (temp != null)
			temp.StartAndWait(this.mSEMFileConnection);
	}

	/// <summary>
	/// This uses mSEMDecoder and the connection without null checks, so it needs the state the
	/// constructor set up.
	/// </summary>
	public void CloseSEMStream()
	{
		this.mSemGsrRates.Add(this.mGSRrate);
		this.mSEMDecoder.Stop(false);
		this.mSEMFileConnection.Close();
	}

	/// <summary>
	/// Returns the live list, not a copy, so the caller sees later appends and the clearing done by
	/// Dispose.
	/// </summary>
	public List<double> GetSEMData()
	{
		return this.mSEMChannelData;
	}

	/// <summary>
	/// This is a linear scan that returns the index of the first stored time at or after
	/// firstSampleTime. For example, with stored times t0 &lt; t1 &lt; t2 and firstSampleTime
	/// between t1 and t2, the result is 2.
	/// </summary>
	int GetNumTickRateSamplesBefore(DateTime firstSampleTime) {
        int numECGsamps = 0;

        // Past the last stored time the count stops, so no stored times give 0 and all of them
        // earlier than firstSampleTime give their count.
        DateTime ECGsampTime = this.mECGSampleTimes.Count > 0 ? this.mECGSampleTimes[0] : firstSampleTime;
		if(ECGsampTime < firstSampleTime) {
			do {
				++numECGsamps;				
				// Substituting firstSampleTime past the end makes the loop condition false, so the
				// scan stops there.
				ECGsampTime = numECGsamps < this.mECGSampleTimes.Count ? this.mECGSampleTimes[numECGsamps] : firstSampleTime;
			} while (ECGsampTime < firstSampleTime);
		}
		
		return numECGsamps;
	}

	#endregion
};
