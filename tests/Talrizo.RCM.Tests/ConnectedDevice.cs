using System;
using System.Collections.Concurrent;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using RcmDevice;
using Talrizo.RCM.Hardware;
using Talrizo.RCM.Hardware.RCM;
using Xunit;

// Test classes run one after another: while another class computes a spectrum, a capture, a
// handshake or a reply waits for the CPU and the thread pool, and the program's serial handlers,
// which the port may start side by side, then race each other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrizo.RCM.Tests
{
    /// <summary>
    /// A device stand-in joined as ViewModels.MainWindow joins a device: the handshake's port
    /// handed to a new RCMCommunicator whose timers are started.
    /// </summary>
    public abstract class ConnectedDevice : IDisposable
    {
        protected readonly RcmDeviceStandIn device = new RcmDeviceStandIn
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
        protected readonly CustomSerialPort port;
        protected readonly RCMCommunicator rcm;

        protected ConnectedDevice()
        {
            port = new CustomSerialPort(device.PortName);
            Connect(port);
            rcm = new RCMCommunicator(port);
            rcm.StartTimers();
        }

        /// <summary>Runs the handshake on the port; fails if it does not finish in time.</summary>
        protected static void Connect(CustomSerialPort port)
        {
            var connected = new BlockingCollection<CustomSerialPort>();
            port.Connected += connected.Add;
            port.TryToCreateConnection();
            Assert.Same(port, WaitFor(connected, p => true));
        }

        /// <summary>Takes what arrives until one item is accepted; fails after the timeout.</summary>
        protected static T WaitFor<T>(BlockingCollection<T> arrived, Func<T, bool> accept, int seconds = 10)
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

        public void Dispose()
        {
            WeakReferenceMessenger.Default.UnregisterAll(this);
            rcm.Dispose();
            // Closing the port while a reply is being read throws on the serial thread, so the
            // replies to requests still in flight are let in first. A capture handler that StopFFT
            // raced to the last bytes waits for more, so one more reply is asked for and let in,
            // and the frame handler is left to read all that is buffered.
            var asked = DateTime.Now;
            rcm.GetFirmwareVersion();
            SpinWait.SpinUntil(() => device.LastSent > asked && DateTime.Now - device.LastSent > TimeSpan.FromMilliseconds(300)
                && port.serialPort.BytesToRead == 0, 5000);
            port.Cleanup();
            device.Dispose();
        }
    }
}
