/*
 * Runs a DrataDorFinder against a DongleStandIn that SIUSBXP_DEVICES points to over loopback. It
 * checks that the scanning dialog is visible while the finder is built and is hidden once one
 * DrataDor is found. It then samples channel 0 for a second and expects a line of more than 100
 * comma-separated values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Sensors.Bluetooth;
using Xunit;

public unsafe class DrataDorFinderTests
{
    [Fact]
    public void FinderShowsTheDialogDuringTheScanAndGivesADrataDorThatStreams()
    {
        // The dongle's single entry repeats the address and pin of the sensor info given to the
        // finder below.
        using (DongleStandIn standIn = new DongleStandIn(0, new[] { "00:11:22:33:44:0A:4321" }))
        {
            Environment.SetEnvironmentVariable("SIUSBXP_DEVICES", "127.0.0.1:" + standIn.Port);
            using (DrataDorFinder finder = new DrataDorFinder(new[] { new LanratiaBluetoothSensorInfo("00:11:22:33:44:0A") { PinCode = "4321" } }))
            {
                // Pumping messages once lets the finder's dialog appear among the open forms,
                // where it is taken as the last one.
                Application.DoEvents();
                Form dialog = Application.OpenForms[Application.OpenForms.Count - 1];
                Assert.IsType<RenteLin.ScanningDialogForm>(dialog);
                List<bool> shown = new List<bool> { dialog.Visible };
                // The list keeps the starting Visible value and each later change, so { true,
                // false } means shown once and then hidden once.
                dialog.VisibleChanged += delegate { shown.Add(dialog.Visible); };

                List<DrataDor> drataDors = finder.WaitForDrataDors(1, 20000);
                Assert.Single(drataDors);
                Assert.Equal(new[] { true, false }, shown);

                drataDors[0].SetChannelEnabled(0, true);
                drataDors[0].StartSampling();
                // Pumps messages for one second; comparing the difference against zero keeps the
                // deadline working when TickCount wraps.
                for (int deadline = Environment.TickCount + 1000; deadline - Environment.TickCount > 0; Thread.Sleep(10))
                {
                    Application.DoEvents();
                }
                sbyte* buffer = stackalloc sbyte[4096];
                Assert.True(drataDors[0].ReadLine(buffer, 4096, 0));
                Assert.True(new string(buffer).Split(',').Length > 100);
                drataDors[0].Close();
            }
        }
    }
}
