/*
 * Adapts a SEM device decoder to a 16-channel sampler. The constructor subscribes handlers to the
 * decoder's data and connection events, and those handlers push readings into per-channel queues,
 * mostly only while sampling is on. Each Channel has an input queue and an output queue. It places
 * values on a common tick whose length is the channel 0 interval, emitting once every
 * round(interval / 3906.25) ticks. ReadLine drains the output queues one channel at a time through
 * a three-state read cycle. FlushReadBuffer resets the channels, the command queue and that cycle,
 * and runs at construction, in SetupWithConnection and in StartSampling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using SemParserLibrary;

/// <summary>
/// States of ReadLine's scan cycle: IncrementReadState moves BEGINNING to SCANNING once every
/// enabled channel has been visited, SCANNING to DONE, and DONE back to BEGINNING.
/// </summary>
internal enum LanratiaReadState
{
	READ_STATE_BEGINNING_OF_SCAN = 0,
	READ_STATE_SCANNING_SAMPLES,
	READ_STATE_DONE,
}

internal unsafe partial class DrataDor : IDisposable
{
	private const int NUM_CHANNELS = 16;
	/// <summary>
	/// Base tick length, in the same units as GetSamplingInterval; it equals the channel 0 and 1
	/// interval, so those channels take one tick per sample.
	/// </summary>
	private const double HISPEED_INTERVAL_MSECS = 3906.25;
	/// <summary>
	/// Upper bound on the bytes requested from ReadIntegerSamples in one pass of ReadLine.
	/// </summary>
	private const int READ_CHUNK_BYTES = 2048;

	private string mLastError;
	private LanratiaReadState mReadState;
	/// <summary>
	/// Items still to read from the current channel; IncrementReadState sets it from the output
	/// queue count, and ReadLine passes it by ref to ReadIntegerSamples and treats zero as the end
	/// of that channel.
	/// </summary>
	private uint mReadRemaining;
	/// <summary>
	/// -1 means no channel has been chosen in this scan; NUM_CHANNELS means the scan is past the
	/// last enabled channel.
	/// </summary>
	private int mNextReadChannelIndex;
	/// <summary>
	/// Replaced by FlushReadBuffer, which discards pending commands; ReadLine serves it only while
	/// the read state is DONE.
	/// </summary>
	private ConcurrentQueue<string> mAsyncCommands;
	private ConcurrentQueue<TimePoint> mECGDataTimePoints;
	private int mECGSampleCount;
	private int mECGSampleCountAtStartSampling;
	private int mECGSamplesOnLastSummary;
	private int mSummaryNansToOutput;
	private int mSummaryDataCountdown;
	private long mFirstHostTickNative;
	private long mFirstECGSampleTickInSession;
	private long mLastECGDataPCTimeNative;
	private long mLastSummaryDataPCTimeNative;
	private long mLatestHostTimePointNative;
	private double mLastECGDataSessionms;
	private double mLastValidECGDataSessionms;
	private double mECGDataSessionOffsetms;
	private double mLastSummaryDataSessionms;
	private double mLastGSRReading100MicroSiemens;
	private int mLastWiredSpO2Reading;
	private int mLastPlethysReading;
	private int mECGSampleCountAtLastGSROutput;
	private int mECGSampleCountAtLastWiredSpO2Output;
	private int mECGSampleCountAtLastPlethOutput;
	private DateTime mLastGSRReadingSessionTime;
	private DateTime mLastWiredSpO2SessionTime;
	private DateTime mLastPlethysSessionTime;
	private int mECGNansToAdd;
	private int mNumInvalidTimeSamples;
	private long mNContiguousGoodTimeTicks;
	private TTimingState mTimingState;

	private readonly List<int> mBufferedECGSamples1;
	private readonly List<int> mBufferedECGSamples2;
	private bool mSentAllChannelsFirstSampleTime;

	private volatile bool mIsSamplerStopping;
	private bool mIsSampling;
	private bool mHasFailed;
	private bool mIsFirstECGData;
	private bool mIsFirstAccData;
	private bool mLastRtClockAndDeltaOk;
	private Channel[] mChannels;
	private SemDevice mDecoder;
	private ISemConnection mConnection;
	private volatile SemSummaryInfo mLastSummary;
	private IADILCCProxy* mDeviceProxy;
	/// <summary>
	/// -1 means no battery reading yet, which makes GetBatteryPercentage return false.
	/// </summary>
	private int mLastBatteryPercentage;

	// construction/destruction
	public DrataDor()
	{
		mLastError = "An unknown error occured";
		mReadState = LanratiaReadState.READ_STATE_BEGINNING_OF_SCAN;
		mReadRemaining = 0;
		mECGSampleCount = 0;
		mECGSamplesOnLastSummary = 0;
		mSummaryNansToOutput = 0;
		mSummaryDataCountdown = 0;
		// The -1 values mark times that have not been seen yet.
		mFirstHostTickNative = -1;
		mFirstECGSampleTickInSession = 0;
		mLastECGDataPCTimeNative = -1;
		mLastSummaryDataPCTimeNative = -1;
		mLatestHostTimePointNative = -1;
		mLastECGDataSessionms = -1;
		mLastValidECGDataSessionms = -1;
		mECGDataSessionOffsetms = 0;
		mLastSummaryDataSessionms = -1;
		mLastGSRReading100MicroSiemens = 0;
		mLastWiredSpO2Reading = 0;
		mECGSampleCountAtLastGSROutput = 0;
		mECGNansToAdd = 0;
		mNumInvalidTimeSamples = 0;
		mNContiguousGoodTimeTicks = 0;
		mTimingState = default(TTimingState);
		mBufferedECGSamples1 = new List<int>();
		mBufferedECGSamples2 = new List<int>();
		mSentAllChannelsFirstSampleTime = false;
		mIsSamplerStopping = false;
		mIsSampling = false;
		mHasFailed = false;
		mIsFirstECGData = true;
		mIsFirstAccData = true;
		mLastRtClockAndDeltaOk = false;
		// -1 makes the first SetNextReadChannel call start its search at channel 0.
		mNextReadChannelIndex = -1;
		mConnection = null;
		mLastBatteryPercentage = -1;

		mChannels = new Channel[NUM_CHANNELS];
		for (int chan = 0; chan < NUM_CHANNELS; chan++)
		{
			mChannels[chan] = new Channel(chan);
			// Channels start disabled, and a disabled channel drops buffered samples, enqueued
			// samples and ticks until SetChannelEnabled turns it on.
			mChannels[chan].isEnabled = false;
		}

		mECGDataTimePoints = new ConcurrentQueue<TimePoint>();

		mDecoder = new SemDevice();
		mDecoder.ECGDataReceived += ECGDataReceivedHandler;
		mDecoder.AccelerometerDataReceived += AccelerometerDataReceivedHandler;
		mDecoder.BeltSensorDataReceived += OnBeltSensorDataReceived;
		mDecoder.GalvanicSkinResistanceDataReceived += OnGalvanicSkinResistanceDataReceived;
		mDecoder.SummaryDataUpdated += OnSummaryDataUpdated;
		mDecoder.ConnectionStateChanged += ConnectionStateChangedHandler;
		mDecoder.ConnectionIdle += ConnectionIdleEventHandler;
		mDecoder.SpO2DataReceived += OnWiredSPO2DataReceived;
		mDecoder.PlethDataReceived += OnPlethysDataReceived;

		// Must run after the channels exist, because it allocates each channel's queues and the
		// command queue, which are null until then.
		FlushReadBuffer();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Only the managed path stops the decoder; there is no finalizer work.
			Close();
		}
	}

	// global commands
	public void SetupWithConnection(ISemConnection connection)
	{
		// Clears old samples and read state before the decoder is restarted on the new connection,
		// and clears the failed flag.
		FlushReadBuffer();
		mDecoder.Stop();
		mDecoder.Start(connection);
		mConnection = connection;
		mHasFailed = false;
	}

	public bool IsConnected()
	{
		return mConnection != null;
	}

	public virtual bool Initialise()
	{
		return true;
	}

	public virtual void Close()
	{
		mDeviceProxy = null;
		// Also clears the proxy pointer set by SetControllingProxy.
		mDecoder.Stop(true);
	}

	// nonsampling commands
	public bool IsFailed()
	{
		return mHasFailed;
	}

	public bool StartSampling()
	{
		// Flushing first means samples queued before sampling began are not read out.
		FlushReadBuffer();
		mIsSampling = true;
		return true;
	}

	public void StopSampling()
	{
		mIsSampling = false;
	}

	public void SetChannelEnabled(int channel, bool isEnabled)
	{
		// Channel numbers outside 0..15 are ignored.
		if (channel >= 0 && channel < NUM_CHANNELS)
		{
			mChannels[channel].isEnabled = isEnabled;
		}
	}

	public bool ChannelIsEnabled(int channel)
	{
		if (channel >= 0 && channel < NUM_CHANNELS)
		{
			return mChannels[channel].isEnabled;
		}
		return false;
	}

	public bool SetChannelSamplingInterval(int channel, double interval)
	{
		// Nothing is changed: the call reports whether the requested interval lies within 1 of the
		// fixed one. For channel 2 (39062.5), 39062 gives true and 40000 gives false. An unknown
		// channel leaves 0, so only requests strictly between -1 and 1 pass.
		double supportedInterval = 0;
		GetSamplingInterval(channel, &supportedInterval);
		return supportedInterval > interval - 1 && supportedInterval < interval + 1;
	}

	public bool GetBatteryPercentage(int* percent)
	{
		// Until a reading exists, the method returns false and *percent is left untouched.
		int batteryPercentage = mLastBatteryPercentage;
		if (batteryPercentage == -1)
		{
			return false;
		}
		*percent = batteryPercentage;
		return true;
	}

	public string GetLastError()
	{
		return mLastError;
	}

	/// <summary>
	/// Fixed per-channel intervals. Divided by the 3906.25 tick and rounded, they give 1 tick for
	/// channels 0-1, 10 for 2-5, 256 for 6-12 and 14, 16 for 13, and 3 for 15.
	/// </summary>
	public static bool GetSamplingInterval(int channel, double* interval)
	{
		switch (channel)
		{
			case 0:
			case 1:
				*interval = 3906.25;
				return true;
			case 2:
			case 3:
			case 4:
			case 5:
				*interval = 39062.5;
				return true;
			case 6:
			case 7:
			case 8:
			case 9:
			case 10:
			case 11:
			case 12:
				*interval = 1000000.0;
				return true;
			case 13:
				*interval = 62500.0;
				return true;
			case 14:
				*interval = 1000000.0;
				return true;
			case 15:
				*interval = 13333.333333333334;
				return true;
			default:
				return false;
		}
	}

	public bool ReadLine(sbyte* readBuffer, int maxBytes, int timeOutMsecs)
	{
		int bytesLeft = maxBytes;
		sbyte* writePos = readBuffer;
		*readBuffer = 0;

		// Queued commands are delivered only between scans, ahead of starting a new scan.
		if (mAsyncCommands.Count > 0 && mReadState == LanratiaReadState.READ_STATE_DONE)
		{
			ReadAsyncCommand(readBuffer, maxBytes);
			return true;
		}

		while (bytesLeft > 0)
		{
			int bytesToRead = bytesLeft >= READ_CHUNK_BYTES ? READ_CHUNK_BYTES : bytesLeft;
			LanratiaReadState state = mReadState;
			// Reaching DONE resets the cycle to BEGINNING and returns false, so this call reports
			// the end of a scan and the next call starts a new one.
			if (state == LanratiaReadState.READ_STATE_DONE)
			{
				IncrementReadState();
				return false;
			}

			sbyte* startPos = writePos;
			if (state == LanratiaReadState.READ_STATE_BEGINNING_OF_SCAN)
			{
				// On the first pass of a scan, select the first enabled channel and load its count
				// before reading.
				if (mNextReadChannelIndex == -1)
				{
					IncrementReadState();
				}
				writePos = ReadIntegerSamples(mNextReadChannelIndex, writePos, bytesToRead, ref mReadRemaining);
			}

			// This subtracts the bytes written in this pass, so bytesLeft always reflects the space
			// left in readBuffer.
			bytesLeft -= (int)(writePos - startPos);
			// When a channel is exhausted or nothing was written, move on to the next channel and
			// return. In SCANNING this step instead moves to DONE and returns true with an empty
			// buffer, and the next call then returns false.
			if (mReadRemaining == 0 || startPos == writePos)
			{
				IncrementReadState();
				return true;
			}
			// If the scan moved past the last channel during this pass, advance the state and
			// report whether any bytes were written.
			if (mReadState == LanratiaReadState.READ_STATE_SCANNING_SAMPLES)
			{
				IncrementReadState();
				return bytesLeft != maxBytes;
			}
		}
		// The caller's buffer is full, and the same channel continues on the next call.
		return true;
	}

	public void FlushReadBuffer()
	{
		// Replaces each channel's queues and resets its tick counter rather than draining it.
		for (int chan = 0; chan < NUM_CHANNELS; chan++)
		{
			mChannels[chan].PrepareForSampling();
		}
		mSentAllChannelsFirstSampleTime = false;
		mAsyncCommands = new ConcurrentQueue<string>();
		mNextReadChannelIndex = -1;
		mReadState = LanratiaReadState.READ_STATE_BEGINNING_OF_SCAN;
		mReadRemaining = 0;
		mLastSummary = null;
		mSummaryNansToOutput = 0;
		mLastGSRReading100MicroSiemens = 0;
	}

	public int SetControllingProxy(IADILCCProxy* deviceProxy)
	{
		mDeviceProxy = deviceProxy;
		return 0;
	}

	private Channel GetChannel(uint chan)
	{
		if (chan < NUM_CHANNELS)
		{
			return mChannels[chan];
		}
		return null;
	}

	private void SetNextReadChannel()
	{
		// An index outside -1..15 is reset to -1, so the search restarts at channel 0.
		if (mNextReadChannelIndex < -1 || mNextReadChannelIndex >= NUM_CHANNELS)
		{
			mNextReadChannelIndex = -1;
		}

		do
		{
			mNextReadChannelIndex++;
		}
		while (mNextReadChannelIndex < NUM_CHANNELS && !mChannels[mNextReadChannelIndex].isEnabled);
	}

	private void IncrementReadState()
	{
		switch (mReadState)
		{
			case LanratiaReadState.READ_STATE_BEGINNING_OF_SCAN:
				SetNextReadChannel();
				if (mNextReadChannelIndex == NUM_CHANNELS)
				{
					mReadState = LanratiaReadState.READ_STATE_SCANNING_SAMPLES;
				}
				else
				{
					// The count is taken when the channel is selected, so samples that arrive
					// later wait for the next scan.
					mReadRemaining = (uint)mChannels[mNextReadChannelIndex].mOutBuffer.Count;
				}
				break;
			case LanratiaReadState.READ_STATE_SCANNING_SAMPLES:
				mReadState = LanratiaReadState.READ_STATE_DONE;
				break;
			case LanratiaReadState.READ_STATE_DONE:
				mReadState = LanratiaReadState.READ_STATE_BEGINNING_OF_SCAN;
				mNextReadChannelIndex = -1;
				mReadRemaining = 0;
				break;
		}
	}

	/// <summary>
	/// Channels 2-5 and 13 are the ones advanced by the base tick in EnqueueTick.
	/// </summary>
	private bool IsEnqueueTickChannel(int chan)
	{
		return (chan >= 2 && chan <= 5) || chan == 13;
	}

	private void EnqueueTick()
	{
		for (int chan = 0; chan < NUM_CHANNELS; chan++)
		{
			if (IsEnqueueTickChannel(chan))
			{
				Channel channel = GetChannel((uint)chan);
				if (channel != null)
				{
					channel.EnqueueTick();
				}
			}
		}
	}

	/// <summary>
	/// Puts a sample in the channel's input queue, where EnqueueTick releases it on a due tick.
	/// Out-of-range channels are dropped.
	/// </summary>
	private void BufferSample(int channel, int sample)
	{
		if (channel >= 0 && channel < NUM_CHANNELS)
		{
			mChannels[channel].BufferSample(sample);
		}
	}

	private void EnqueueSample(int channel, int sample)
	{
		// The two-argument overload passes no session time.
		EnqueueSample(channel, sample, null);
	}

	private void OnBeltSensorDataReceived(object sender, BeltSensorEventArgs e)
	{
		if (mIsSampling)
		{
			// Belt readings go to channel 5, one of the tick-driven channels.
			EnqueueSample(5, (int)e.BeltSensor, e.SessionTime);
		}
	}

	private void ProcessSummary(SemSummaryInfo summary)
	{
		if (summary == null)
		{
			return;
		}

		// Temperatures are clamped at 0 and stored as hundredths, truncated: 36.57 becomes 3657. A
		// missing core or dermal reading is sent as 0.
		double skinTemperature = summary.Temperature.Skin;
		if (skinTemperature < 0)
		{
			skinTemperature = 0;
		}
		// SessionTime.Value requires the summary to carry a session time.
		EnqueueSample(6, (int)(skinTemperature * 100), summary.SessionTime.Value);

		int coreTemperature = 0;
		if (summary.Temperature.LatestCorePill != null)
		{
			double temperature = summary.Temperature.LatestCorePill.Temperature;
			if (temperature < 0)
			{
				temperature = 0;
			}
			coreTemperature = (int)(temperature * 100);
		}
		EnqueueSample(7, coreTemperature, summary.SessionTime.Value);

		int dermalTemperature = 0;
		if (summary.Temperature.LatestDermalPatch != null)
		{
			double temperature = summary.Temperature.LatestDermalPatch.Temperature;
			if (temperature < 0)
			{
				temperature = 0;
			}
			dermalTemperature = (int)(temperature * 100);
		}
		EnqueueSample(8, dermalTemperature, summary.SessionTime.Value);

		int diastolic = 0;
		int systolic = 0;
		int meanArterialPressure = 0;
		// An exception while reading leaves any of the three values not yet set at 0.
		try
		{
			if (summary.LatestAHDPBloodPressureReading != null)
			{
				if (summary.LatestAHDPBloodPressureReading.Diastolic.HasValue)
				{
					diastolic = summary.LatestAHDPBloodPressureReading.Diastolic.Value;
				}
				if (summary.LatestAHDPBloodPressureReading.Systolic.HasValue)
				{
					systolic = summary.LatestAHDPBloodPressureReading.Systolic.Value;
				}
				if (summary.LatestAHDPBloodPressureReading.MAP.HasValue)
				{
					meanArterialPressure = summary.LatestAHDPBloodPressureReading.MAP.Value;
				}
			}
		}
		catch (Exception)
		{
		}
		EnqueueSample(9, diastolic, summary.SessionTime.Value);
		EnqueueSample(10, systolic, summary.SessionTime.Value);
		EnqueueSample(11, meanArterialPressure, summary.SessionTime.Value);

		int saturation = 0;
		try
		{
			if (summary.LatestAHDPOxygenSaturationReading != null)
			{
				if (summary.LatestAHDPOxygenSaturationReading.Saturation.HasValue)
				{
					saturation = summary.LatestAHDPOxygenSaturationReading.Saturation.Value;
				}
			}
		}
		catch (Exception)
		{
		}
		EnqueueSample(12, saturation, summary.SessionTime.Value);
	}

	private void ProcessSummaryNans()
	{
		// Channels 6-12 get 0 with no session time, the same value Channel writes for a NaN.
		for (int channel = 6; channel <= 12; channel++)
		{
			EnqueueSample(channel, 0, null);
		}
	}

	private void AccelerometerDataReceivedHandler(object sender, AccelerometerSemMessageEventArgs e)
	{
		if (mIsSampling)
		{
			// Milli-g values are truncated to int and sent to channels 2-4.
			EnqueueSample(2, (int)e.Lateral_mG, e.SessionTime);
			EnqueueSample(3, (int)e.Longitudinal_mG, e.SessionTime);
			EnqueueSample(4, (int)e.Vertical_mG, e.SessionTime);
		}
	}

	private void OnWiredSPO2DataReceived(object sender, SpO2EventArgs e)
	{
		int spO2 = e.SpO2;
		// Out-of-range SpO2 is replaced by the previous stored value, 0 before any valid reading.
		// This handler stores the value whether or not sampling is on.
		if (spO2 > 100 || spO2 < 0)
		{
			spO2 = mLastWiredSpO2Reading;
		}
		mLastWiredSpO2Reading = spO2;
		mLastWiredSpO2SessionTime = e.SessionTime;
	}

	private void OnPlethysDataReceived(object sender, SemPlethEventArgs e)
	{
		mLastPlethysReading = e.PPG;
		mLastPlethysSessionTime = e.SessionTime;
	}

	private void ConnectionStateChangedHandler(object sender, SemDeviceConnectionStateChangedEventArgs e)
	{
		// On leaving Connected, the error text is set, the decoder is stopped and the connection
		// is dropped, so IsConnected returns false.
		if (e.PreviousState == SemDeviceConnectionState.Connected && e.State != SemDeviceConnectionState.Connected)
		{
			mLastError = "Lost connection to SEM device.";
			mDecoder.Stop(true);
			mConnection = null;
			SuspendSampling();
		}

		var currentTime = mDecoder.SessionInformation.CurrentTime;

		// On entering Connected, the decoder is configured. An exception is only written to the
		// debug log, so configuration can stop partway through.
		if ((e.PreviousState == SemDeviceConnectionState.Disconnected || e.PreviousState == SemDeviceConnectionState.Connecting)
			&& e.State == SemDeviceConnectionState.Connected)
		{
			try
			{
				mDecoder.SetDisclosureMode(SemDevice.DisclosureMode.Full);
				mDecoder.SetOperatingMode(SemOperatingModeType.EcgMode);
				mDecoder.SetOperatingMode(SemOperatingModeType.AccelerometerMode);
				mDecoder.EnableDataSubscription = true;
				mDecoder.EnableSummaryData = true;
				mDecoder.SummaryReportingMode = SemSummaryReportingMode.Periodic;
				mDecoder.SetOperatingMode(SemOperatingModeType.RespirationMode);
				mDecoder.EnableBeltRespiration(true);
			}
			catch (Exception ex)
			{
				Debug.WriteLine("Connection changed exception: {0}", ex);
			}
		}

		Debug.WriteLine("Connection changed: {0} -> {1}", e.PreviousState, e.State);
	}

	private void ConnectionIdleEventHandler(object sender, SemIdleConnectionEventArgs e)
	{
	}

	private void OnGalvanicSkinResistanceDataReceived(object sender, GalvanicSkinResistanceEventArgs e)
	{
		double sessionMilliseconds = mDecoder.SessionInformation.SessionMilliseconds;
		if (mIsSampling)
		{
			// The reading is stored only while sampling is on.
			mLastGSRReading100MicroSiemens = e.Reading100MicroSiemens;
			mLastGSRReadingSessionTime = e.SessionTime;
			Debug.WriteLine("GSRVal: {0}, Summary: {1}, Sessionms = {2}", e.Reading100MicroSiemens, e.SessionTime.ToString("HH:mm:ss.fff"), sessionMilliseconds);
		}
	}

	/// <summary>
	/// Per-channel resampler: input readings are released to the output queue on the tick schedule,
	/// and zeros are inserted to fill gaps.
	/// </summary>
	private class Channel
	{
		public ConcurrentQueue<int> mInBuffer;
		public ConcurrentQueue<int> mOutBuffer;
		public int mLastSample;
		public int mChan;
		public int mTicksPerSample;
		public int mTicksTilSample;
		/// <summary>
		/// Gap length, in base ticks, to fill with zero markers before real samples resume.
		/// </summary>
		public int mNanTicksToAdd;
		public bool isEnabled;
		public bool mSentFirstSampleTime;
		public bool mIsLastSampleValid;
		/// <summary>
		/// When true, a due tick with an empty input queue repeats mLastSample; otherwise the
		/// channel waits for input.
		/// </summary>
		public bool mAllowStepInterpolation;

		// Constructor
		public Channel(int chan)
		{
			mLastSample = 0;
			mChan = chan;
			mNanTicksToAdd = 0;

			// figure out ticks per channel
			double channelIntervalMsecs = 0;
			GetSamplingInterval(mChan, &channelIntervalMsecs);
			// Rounds to the nearest tick: channel 15 gives 13333.33 / 3906.25 = 3.41, then 3.91,
			// which truncates to 3.
			int ticksPerSample = (int)((channelIntervalMsecs / HISPEED_INTERVAL_MSECS) + 0.5);
			mTicksPerSample = ticksPerSample;
			mTicksTilSample = ticksPerSample;
			mIsLastSampleValid = false;
			mAllowStepInterpolation = false;
		}

		public void PrepareForSampling()
		{
			mTicksTilSample = mTicksPerSample;
			mIsLastSampleValid = false;
			mSentFirstSampleTime = false;
			mNanTicksToAdd = 0;
			mOutBuffer = new ConcurrentQueue<int>();
			mInBuffer = new ConcurrentQueue<int>();
		}

		public void SetNanTicksToAdd(int nanTicksToAdd)
		{
			mNanTicksToAdd = nanTicksToAdd;
		}

		public bool BufferSample(int sample)
		{
			if (isEnabled)
			{
				mInBuffer.Enqueue(sample);
				mIsLastSampleValid = true;
				return true;
			}
			return false;
		}

		public bool EnqueueTick()
		{
			if (isEnabled)
			{
				// With 10 ticks per sample, the counter runs 10 down to 0. Then one input value is
				// emitted and 10 is added back.
				if (--mTicksTilSample <= 0)
				{
					if (mNanTicksToAdd <= 0)
					{// add value
						int sample = 0;
						if (mInBuffer.TryDequeue(out sample))
						{
							mLastSample = sample;
						}
						else
						{
							//No sample is available
							if (mAllowStepInterpolation)
							{
								//Add the last sample over again
							}
							else
							{
								//Wait for a sample
								return true;
							}
						}
						mOutBuffer.Enqueue(mLastSample);
						mTicksTilSample += mTicksPerSample;
					}
					else
					{
						int val = mTicksPerSample;

						// A zero is emitted only while at least half a sample period of gap
						// remains. With 10 ticks per sample, a gap of 25 emits three zeros, and
						// the last leaves -5.
						if (mNanTicksToAdd >= mTicksPerSample / 2)
						{// add a NaN
							mOutBuffer.Enqueue(0);
							mTicksTilSample += mTicksPerSample;
						}

						mNanTicksToAdd -= val;
						// debounce the next value if this tick is processed after the intended time
						if (mNanTicksToAdd < 0)
						{
							// A leftover gap delays the next real sample. A remainder of -5 adds 5
							// ticks to the counter, and a gap of 3, too short for a zero, adds 7.
							mTicksTilSample -= mNanTicksToAdd;
							mNanTicksToAdd = 0;
						}
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Writes straight to the output queue, bypassing the tick schedule.
		/// </summary>
		public bool EnqueueSample(int sample)
		{
			if (isEnabled)
			{
				mOutBuffer.Enqueue(sample);
				return true;
			}
			return false;
		}
	}
}
