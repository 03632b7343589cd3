using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using RcmDevice;
using Talrizo.RCM.Hardware;
using Talrizo.RCM.Messages;
using Talrizo.RCM.Models;
using Xunit;

namespace Talrizo.RCM.Tests
{
    public class DeviceTests : ConnectedDevice
    {
        /// <summary>
        /// Registers with the port's name as token, so only this port's status packages arrive; the
        /// registration ends when ConnectedDevice's Dispose unregisters this test.
        /// </summary>
        private BlockingCollection<StatusPackage> Statuses()
        {
            var statuses = new BlockingCollection<StatusPackage>();
            WeakReferenceMessenger.Default.Register<StatusPackageMessage, string>(this, port.GetPortName(), (r, m) => statuses.Add(m.Value));
            return statuses;
        }

        [Fact]
        public void HandshakeReadsNameAndBothSerialNumberHalves()
        {
            Assert.True(port.connected);
            Assert.Equal("Workshop", port.GetStartName());
            // 5555803123 does not fit in 32 bits: it is read as a high half of 1 and a low half of
            // 1260835827.
            Assert.Equal(5555803123, rcm.GetSerialNumber());
            Assert.Equal("Workshop", rcm.GetStartName());

            // Replies that arrive in two parts are read whole.
            using var splitting = new RcmDeviceStandIn { Name = "Line 2", SerialNumber = 5555803124, SplitReplies = true };
            using var splitPort = new CustomSerialPort(splitting.PortName);
            Connect(splitPort);
            Assert.Equal("Line 2", splitPort.GetStartName());
            Assert.Equal(5555803124, splitPort.GetSerialNumber());
        }

        [Fact]
        public void StatusPackageCarriesTheDeviceValues()
        {
            device.RatedRcLimitIndex = 0;
            device.UserError = 2;
            device.InternalError = true;
            // With Amplitude 40 the rms is 40/√2 ≈ 28.28, sent in tenths as 283, hence 28.3. The
            // 50 Hz sine lies inside the 2 kHz range, so the relay value is the same, and 28.3 is
            // below the 30 mA limit, so nothing trips.
            var status = WaitFor(Statuses(), s => true);

            Assert.Equal("30 mA", status.RatedRcLimitSelection);
            Assert.Equal("2 kHz", status.FrequencyRangeSelection);
            Assert.Equal("100 ms", status.IntegrationTimeSelection);
            Assert.Equal(23.5, status.SupplyVoltage);
            Assert.Equal(31.2, status.Temperature);
            Assert.Equal(28.3, status.RmsValue);
            Assert.Equal(28.3, status.RmsRelayValue);
            Assert.False(status.RmsRelayTriggered);
            Assert.Equal(UserErrorEnum.UserRelayError, status.UserError);
            Assert.True(status.InternalError);
        }

        [Fact]
        public void SavedSettingsComeBackInTheNextStatus()
        {
            rcm.SaveRatedRcLimitSelection("500 mA");
            rcm.SaveFrequencyRangeSelection("100 kHz");
            rcm.SaveIntegrationTimeSelection("1000 ms");

            // Packages sent before the saves land still carry the old settings, so only a package
            // with all three new texts is accepted.
            WaitFor(Statuses(), s => s.RatedRcLimitSelection == "500 mA" && s.FrequencyRangeSelection == "100 kHz" && s.IntegrationTimeSelection == "1000 ms");
        }

        [Fact]
        public void RenameIsReportedBack()
        {
            var names = new BlockingCollection<string>();
            rcm.CustomName += (s, e) => names.Add(e);

            device.SplitReplies = true;
            rcm.SetCustomName("Line 2, north hall, cabinet 14");

            WaitFor(names, n => n == "Line 2, north hall, cabinet 14");
            Assert.Equal("Line 2, north hall, cabinet 14", device.Name);
        }

        [Fact]
        public void FirmwareVersionIsReported()
        {
            var versions = new BlockingCollection<double>();
            rcm.FirmwareVersion += (s, e) => versions.Add(e);

            rcm.GetFirmwareVersion();

            Assert.Equal(3.05, WaitFor(versions, v => true));

            // Replies that arrive in one piece are each taken, with no status poll to bring a later
            // event.
            rcm.ChangeStatusPackageTimer(60);
            device.JoinReplies = true;
            rcm.GetFirmwareVersion();
            rcm.GetFirmwareVersion();
            Assert.Equal(3.05, WaitFor(versions, v => true));
            Assert.Equal(3.05, WaitFor(versions, v => true));
            // Left on, the reply asked for in Dispose would be held back and would not update
            // LastSent, so Dispose would wait out its timeout.
            device.JoinReplies = false;
        }

        [Fact]
        public void SerialNumberSavesAreAnswered()
        {
            var versions = new BlockingCollection<double>();
            rcm.FirmwareVersion += (s, e) => versions.Add(e);

            rcm.SetSerialNumber();
            // The firmware reply arriving shows that the answer to the save did not stall the
            // request after it.
            rcm.GetFirmwareVersion();

            Assert.Equal(3.05, WaitFor(versions, v => true));
        }

        [Fact]
        public void SelfTestReportsWhetherTheRelayTripped()
        {
            var events = new BlockingCollection<string>();
            rcm.Loading += (s, e) => events.Add("Loading " + e);
            rcm.Test += (s, e) => events.Add("Test " + e);

            foreach (bool faulty in new[] { false, true })
            {
                device.FaultyRelay = faulty;
                var seen = new List<string>();
                rcm.StartTest();
                WaitFor(events, e => { seen.Add(e); return e.StartsWith("Test"); });
                // A faulty relay changes only the final event to Test False; the two loading
                // events come either way.
                Assert.Equal(new[] { "Loading True", "Loading False", "Test " + !faulty }, seen);
            }
        }

        [Fact]
        public void FftCaptureDeliversTheStreamedCurrent()
        {
            var captures = new BlockingCollection<List<int>>();
            rcm.FFtData += (s, e) => captures.Add(e);

            rcm.StartFFT(2);

            var samples = WaitFor(captures, c => true);
            Assert.InRange(samples.Count, 1.9 * RcmDeviceStandIn.SamplesPerSecond, 2.2 * RcmDeviceStandIn.SamplesPerSecond);
            Assert.Equal(40, samples.Max());
            Assert.Equal(-40, samples.Min());
        }

        [Fact]
        public void SavedFftMeasurementIsReadBack()
        {
            var selections = new BlockingCollection<string>();
            rcm.FftMeasurementSelection += (s, e) => selections.Add(e);

            rcm.GetFftMeasurementSelection();
            Assert.Equal("Analog w. selected frequency range", WaitFor(selections, s => true));

            rcm.SaveFftMeasurementSelection("Relay Filtered");
            rcm.GetFftMeasurementSelection();
            WaitFor(selections, s => s == "Relay Filtered");
            Assert.Equal(2, device.FftMeasurementIndex);
        }
    }
}
