using System;
using System.Globalization;
using SemParserLibrary;

/// <summary>
/// The sampling half of DrataDor: the ECG clock that paces every channel, the summary, the sample
/// queues and their text output to the host.
/// </summary>
internal unsafe partial class DrataDor
{
	// Where the last ReadIntegerSamples pass stopped with samples still to send, so a pass that
	// continues at that spot separates its first sample with a comma.
	private sbyte* mReadEnd;

	/// <summary>
	/// The 256 Hz clock: each ECG pair goes to channels 0-1, the last GSR, wired SpO2 and pleth
	/// readings go to 13-15 once per channel interval counted in ECG samples, then the tick-paced
	/// channels get their tick.
	/// </summary>
	private void ECGDataReceivedHandler(object sender, ECGSemMessageEventArgs e)
	{
		if (!mIsSampling)
		{
			return;
		}
		for (int i = 0; i < e.Lead1.Length; i++)
		{
			EnqueueSample(0, e.Lead1[i], e.SessionTime);
			EnqueueSample(1, e.Lead2[i], e.SessionTime);
			mECGSampleCount++;
			if (mECGSampleCount - mECGSampleCountAtLastGSROutput >= mChannels[13].mTicksPerSample)
			{
				EnqueueSample(13, (int)mLastGSRReading100MicroSiemens, mLastGSRReadingSessionTime);
				mECGSampleCountAtLastGSROutput = mECGSampleCount;
			}
			if (mECGSampleCount - mECGSampleCountAtLastWiredSpO2Output >= mChannels[14].mTicksPerSample)
			{
				EnqueueSample(14, mLastWiredSpO2Reading, mLastWiredSpO2SessionTime);
				mECGSampleCountAtLastWiredSpO2Output = mECGSampleCount;
			}
			if (mECGSampleCount - mECGSampleCountAtLastPlethOutput >= mChannels[15].mTicksPerSample)
			{
				EnqueueSample(15, mLastPlethysReading, mLastPlethysSessionTime);
				mECGSampleCountAtLastPlethOutput = mECGSampleCount;
			}
			EnqueueTick();
		}
	}

	private void OnSummaryDataUpdated(object sender, SemSummaryDataEventArgs e)
	{
		SemSummaryInfo summary = e.Summary;
		mLastSummary = summary;
		if (summary.BatteryLevel.HasValue)
		{
			mLastBatteryPercentage = summary.BatteryLevel.Value;
		}
		if (mIsSampling)
		{
			ProcessSummary(summary);
		}
	}

	/// <summary>
	/// Tick-paced channels buffer the sample for their next due tick; the others queue it for
	/// output straight away.
	/// </summary>
	private void EnqueueSample(int channel, int sample, DateTime? sessionTime)
	{
		if (IsEnqueueTickChannel(channel))
		{
			BufferSample(channel, sample);
			return;
		}
		Channel target = GetChannel((uint)channel);
		if (target != null)
		{
			target.EnqueueSample(sample);
		}
	}

	/// <summary>
	/// Writes the channel's queued samples as decimal text separated by commas, as many whole
	/// samples as fit in bytesToRead with the terminating NUL, and returns the position of the NUL.
	/// </summary>
	private sbyte* ReadIntegerSamples(int chan, sbyte* writePos, int bytesToRead, ref uint remaining)
	{
		Channel channel = GetChannel((uint)chan);
		sbyte* nulPos = writePos + bytesToRead - 1;
		bool separate = writePos == mReadEnd;
		bool wrote = false;
		int sample;
		while (channel != null && remaining > 0 && channel.mOutBuffer.TryPeek(out sample))
		{
			string text = (separate ? "," : string.Empty) + sample.ToString(CultureInfo.InvariantCulture);
			if (writePos + text.Length > nulPos)
			{
				break;
			}
			foreach (char c in text)
			{
				*writePos++ = (sbyte)c;
			}
			channel.mOutBuffer.TryDequeue(out sample);
			remaining--;
			separate = true;
			wrote = true;
		}
		*writePos = 0;
		mReadEnd = wrote && remaining > 0 ? writePos : null;
		return writePos;
	}

	private void ReadAsyncCommand(sbyte* readBuffer, int maxBytes)
	{
		string command;
		if (!mAsyncCommands.TryDequeue(out command))
		{
			command = string.Empty;
		}
		int length = Math.Min(command.Length, maxBytes - 1);
		for (int i = 0; i < length; i++)
		{
			readBuffer[i] = (sbyte)command[i];
		}
		readBuffer[length] = 0;
	}

	/// <summary>
	/// Stops sampling after the link was lost; IsFailed reports it from then on.
	/// </summary>
	private void SuspendSampling()
	{
		mIsSampling = false;
		mHasFailed = true;
	}
}
