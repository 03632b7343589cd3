using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using RcmDevice;
using Talrizo.RCM.Hardware;
using Talrizo.RCM.Hardware.RCM;
using Talrizo.RCM.Messages;
using Talrizo.RCM.Models;
using Xunit;

namespace Talrizo.RCM.Tests
{
    /// <summary>
    /// The device jobs on the stand-in, joined as ViewModels.MainWindow joins them: the handshake's
    /// port handed to a new RCMCommunicator whose timers are started.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        private readonly RcmDeviceStandIn device = NewDevice();
        private readonly CustomSerialPort port;
        private readonly RCMCommunicator rcm;

        public DeviceTests()
        {
            port = Handshake(device);
            rcm = new RCMCommunicator(port);
            rcm.StartTimers();
        }

        internal static RcmDeviceStandIn NewDevice() => new RcmDeviceStandIn
        {
            Name = "Workshop",
            SerialNumber = 5555803123,
            FirmwareVersion = 3.05,
            RatedRcLimitIndex = 1,
            FrequencyRangeIndex = 1,
            FftMeasurementIndex = 1,
            SupplyVoltage = 23.5,
            Temperature = 31.2,
            Amplitude = 40,
            Frequency = 50,
        };

        internal static CustomSerialPort Handshake(RcmDeviceStandIn device)
        {
            var port = new CustomSerialPort(device.PortName);
            var connected = new BlockingCollection<CustomSerialPort>();
            port.Connected += connected.Add;
            port.TryToCreateConnection();
            Assert.Same(port, WaitFor(connected, p => true));
            return port;
        }

        /// <summary>Takes what arrives until one item is accepted; fails after the timeout.</summary>
        internal static T WaitFor<T>(BlockingCollection<T> arrived, Func<T, bool> accept, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (arrived.TryTake(out T item, TimeSpan.FromTicks(Math.Max(0, (end - DateTime.Now).Ticks))))
            {
                if (accept(item))
                {
                    return item;
                }
            }
            throw new TimeoutException("nothing accepted arrived in " + seconds + " s");
        }

        private BlockingCollection<StatusPackage> Statuses()
        {
            var statuses = new BlockingCollection<StatusPackage>();
            WeakReferenceMessenger.Default.Register<StatusPackageMessage, string>(this, port.GetPortName(), (r, m) => statuses.Add(m.Value));
            return statuses;
        }

        public void Dispose()
        {
            WeakReferenceMessenger.Default.UnregisterAll(this);
            rcm.Dispose();
            port.Cleanup();
            device.Dispose();
        }

        [Fact]
        public void HandshakeReadsNameAndBothSerialNumberHalves()
        {
            Assert.True(port.connected);
            Assert.Equal("Workshop", port.GetStartName());
            Assert.Equal(5555803123, rcm.GetSerialNumber());
            Assert.Equal("Workshop", rcm.GetStartName());
        }

        [Fact]
        public void StatusPackageCarriesTheDeviceValues()
        {
            device.RatedRcLimitIndex = 0;
            device.UserError = 2;
            device.InternalError = true;
            var statuses = Statuses();
            var status = WaitFor(statuses, s => true);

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

            device.Amplitude = 60;
            Assert.True(WaitFor(statuses, s => s.RmsValue == 42.4).RmsRelayTriggered);
        }

        [Fact]
        public void SavedSettingsComeBackInTheNextStatus()
        {
            rcm.SaveRatedRcLimitSelection("500 mA");
            rcm.SaveFrequencyRangeSelection("100 kHz");
            rcm.SaveIntegrationTimeSelection("1000 ms");

            WaitFor(Statuses(), s => s.RatedRcLimitSelection == "500 mA" && s.FrequencyRangeSelection == "100 kHz" && s.IntegrationTimeSelection == "1000 ms");
        }

        [Fact]
        public void RenameIsReportedBack()
        {
            var names = new BlockingCollection<string>();
            rcm.CustomName += (s, e) => names.Add(e);

            rcm.SetCustomName("Line 2");

            WaitFor(names, n => n == "Line 2");
            Assert.Equal("Line 2", device.Name);
        }

        [Fact]
        public void FirmwareVersionIsReported()
        {
            var versions = new BlockingCollection<double>();
            rcm.FirmwareVersion += (s, e) => versions.Add(e);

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

            rcm.GetFftMeasurmentSelection();
            Assert.Equal("Analog w. selected frequency range", WaitFor(selections, s => true));

            rcm.SaveFftMeasurmentSelection("Relay Filtered");
            rcm.GetFftMeasurmentSelection();
            WaitFor(selections, s => s == "Relay Filtered");
            Assert.Equal(2, device.FftMeasurementIndex);
        }
    }
}
