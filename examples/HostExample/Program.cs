using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Sensors.Bluetooth;

/// <summary>
/// Does the recording host's part: finds the sensors, streams every channel for a few seconds and
/// prints what ReadLine gives; or decodes a SEM file.
/// Usage: HostExample &lt;address&gt;:&lt;pin&gt; ...  |  HostExample --sem &lt;file&gt;
/// </summary>
internal static unsafe class Program
{
	private const int MAX_BYTES = 4096;

	[STAThread]
	private static int Main(string[] args)
	{
		if (args.Length == 2 && args[0] == "--sem")
		{
			return DecodeFile(args[1]);
		}
		if (args.Length == 0 || args.Any(a => a.LastIndexOf(':') < 1))
		{
			Console.Error.WriteLine("usage: HostExample <address>:<pin> ...  |  HostExample --sem <file>");
			return 2;
		}
		List<LanratiaBluetoothSensorInfo> sensors = args.Select(a => new LanratiaBluetoothSensorInfo(a.Substring(0, a.LastIndexOf(':'))) { PinCode = a.Substring(a.LastIndexOf(':') + 1) }).ToList();
		using (DrataDorFinder finder = new DrataDorFinder(sensors))
		{
			List<DrataDor> drataDors = finder.WaitForDrataDors(sensors.Count, 30000);
			Console.WriteLine("Found " + drataDors.Count + " of " + sensors.Count + " sensor(s)");
			foreach (DrataDor drataDor in drataDors)
			{
				for (int channel = 0; channel < 16; channel++)
				{
					drataDor.SetChannelEnabled(channel, true);
				}
				drataDor.StartSampling();
			}
			sbyte* buffer = stackalloc sbyte[MAX_BYTES];
			for (int second = 1; second <= 3; second++)
			{
				Pump(1000);
				for (int sensor = 0; sensor < drataDors.Count; sensor++)
				{
					// One call per enabled channel, in channel order, then an empty one, then false.
					for (int channel = 0; drataDors[sensor].ReadLine(buffer, MAX_BYTES, 0); channel++)
					{
						string text = new string(buffer);
						if (channel < 16)
						{
							int count = text.Length == 0 ? 0 : text.Split(',').Length;
							Console.WriteLine("second " + second + " sensor " + sensor + " channel " + channel + ": " + count + " samples " + (text.Length > 48 ? text.Substring(0, 48) + "..." : text));
						}
					}
				}
			}
			foreach (DrataDor drataDor in drataDors)
			{
				int percent;
				Console.WriteLine(drataDor.GetBatteryPercentage(&percent) ? "battery " + percent + "%" : "battery unknown");
				drataDor.StopSampling();
				drataDor.Close();
			}
		}
		return 0;
	}

	/// <summary>Lets the UI thread run the dongles' data through for the given time.</summary>
	private static void Pump(int msecs)
	{
		int deadline = Environment.TickCount + msecs;
		while (deadline - Environment.TickCount > 0)
		{
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	private static int DecodeFile(string path)
	{
		using (SEMFileDecoder decoder = new SEMFileDecoder(path))
		{
			decoder.StartSEMStream();
			List<double> samples = decoder.GetSEMData();
			Console.WriteLine(samples.Count + " ECG lead-one samples, recorded from " + decoder.mRecordStartTimeDate.ToString("HH:mm:ss.fff"));
			Console.WriteLine("first: " + string.Join(",", samples.Take(10)));
			decoder.CloseSEMStream();
		}
		return 0;
	}
}
