/*
 * Tests the FFT and DataLogging view models against the simulated device provided by the
 * ConnectedDevice base, through its device, rcm and port fields. Each test sets device properties,
 * builds a view model, runs its commands and then waits for the result. It waits either on
 * PropertyChanged names or messenger messages gathered into a BlockingCollection and read with
 * WaitFor, or by polling a condition with Until.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using OxyPlot.Axes;
using OxyPlot.Series;
using Talrizo.RCM.Messages;
using Talrizo.RCM.ViewModels;
using Xunit;

namespace Talrizo.RCM.Tests
{
    /// <summary>
    /// The FFT and Data Logging pages on the device stand-in, built as MainInner builds them.
    /// </summary>
    public class ViewModelTests : ConnectedDevice
    {
        /// <summary>
        /// Strips the unit and parses in the current culture, so under a comma-decimal culture
        /// "28,3mA" reads as 28.3.
        /// </summary>
        private static double Milliampere(string text) => double.Parse(text.Replace("mA", ""), CultureInfo.CurrentCulture);

        /// <summary>
        /// Polls the condition until it holds or the limit passes (15 seconds by default), then
        /// fails with the limit in the message.
        /// </summary>
        private static void Until(Func<bool> condition, int seconds = 15)
        {
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds)), "condition not met in " + seconds + " s");
        }

        [Fact]
        public void FftCaptureShowsSpectrumPeakAndBandRms()
        {
            device.Frequency = 1000;
            var fft = new FFT(rcm);
            var loading = new BlockingCollection<bool>();
            // Queues every IsLoading value in order, so the test can see loading begin and then
            // end.
            fft.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "IsLoading")
                {
                    loading.Add(fft.IsLoading);
                }
            };

            fft.StartFFTCommand.Execute(null);

            // The first reported value must be true, and the next one, allowed a longer wait for
            // the capture, must be false.
            Assert.True(WaitFor(loading, l => true));
            Assert.False(WaitFor(loading, l => true, 30));
            // The 1000 Hz sine has a 40 mA peak, and its RMS is 40 / √2 ≈ 28.28, shown rounded as
            // 28.
            Assert.Equal("Peak: 40mA / RMS: 28mA at 1000Hz", fft.PlotModelFFT.Title);
            // The band up to 100 Hz excludes the 1000 Hz tone, so it carries almost nothing.
            Assert.InRange(Milliampere(fft.FFT_TRMS_DC_to_100Hz), 0, 1);
            foreach (var band in new[] { fft.FFT_TRMS_DC_to_2kHz, fft.FFT_TRMS_DC_to_20kHz, fft.FFT_TRMS_DC_to_100kHz })
            {
                // Each wider band contains the tone, so each must hold about 28.28 mA.
                Assert.InRange(Milliampere(band), 27.8, 28.8);
            }
            Assert.Equal("TRMS: 28mA", fft.PlotModelSignal.Title);
            Assert.Equal(fft.Debug_data_points_recived, ((LineSeries)fft.PlotModelSignal.Series[0]).Points.Count);
            Assert.Equal(2 * 84242, fft.Debug_data_points_max);

            // A direct current lies at 0 Hz.
            device.Amplitude = 0;
            // With no sine, a pure 40 mA direct current has an RMS equal to its peak.
            device.DirectCurrent = 40;
            fft.StartFFTCommand.Execute(null);
            Assert.True(WaitFor(loading, l => true));
            Assert.False(WaitFor(loading, l => true, 30));
            Assert.Equal("Peak: 40mA / RMS: 40mA at 0Hz", fft.PlotModelFFT.Title);
        }

        [Fact]
        public void FftPageShowsTheDeviceMeasurementSelection()
        {
            device.FftMeasurementIndex = 2;
            var changed = new BlockingCollection<string>();
            var fft = new FFT(rcm);
            fft.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // The selection arrives from the device after construction, so the test waits for its
            // change notification before reading it.
            WaitFor(changed, name => name == "FftMeasurementSelection");
            Assert.Equal("Relay Filtered", fft.FftMeasurementSelection);
        }

        [Fact]
        public void ChangeXAxisSwapsLogarithmicAndLinear()
        {
            var fft = new FFT(rcm);

            // Axes[1] is the x axis; the first toggle swaps it from logarithmic to linear.
            fft.ChangeXAxisCommand.Execute(null);
            Assert.IsType<LinearAxis>(fft.PlotModelFFT.Axes[1]);
            Assert.Equal("Logarithmic x axis", fft.ChangeAxisButtonText);

            fft.ChangeXAxisCommand.Execute(null);
            Assert.IsType<LogarithmicAxis>(fft.PlotModelFFT.Axes[1]);
            Assert.Equal("Linear x axis", fft.ChangeAxisButtonText);
        }

        [Fact]
        public void DataLoggingCountsRelayTripsStopsAndFollowsTheSampleTime()
        {
            var logging = new DataLogging(port.GetPortName(), rcm);
            var rms = (LineSeries)logging.PlotModelLogging.Series[0];
            var relay = (TwoColorLineSeries)logging.PlotModelLogging.Series[1];

            logging.StartLoggingCommand.Execute(null);
            Until(() => rms.Points.Count >= 1);
            device.Amplitude = 200;
            // Raising the amplitude to 200 trips the relay; dropping it back to 40 lets the relay
            // series return to 0 before the second trip is counted.
            Until(() => logging.NumbeOfTimeRelayTriggered == 1);
            device.Amplitude = 40;
            Until(() => relay.Points.Count > 0 && relay.Points[^1].Y == 0);
            device.Amplitude = 200;
            Until(() => logging.NumbeOfTimeRelayTriggered == 2);
            Assert.NotEqual("Never", logging.RelayLastTriggered);
            Assert.Equal(relay.Points.Count, rms.Points.Count);
            // X values are in days, as the ×86400 in the message shows; this is the mean spacing
            // between samples at the default rate.
            double defaultDays = (rms.Points[^1].X - rms.Points[0].X) / (rms.Points.Count - 1);

            logging.SamleTimeSelection = "1 sec";
            int before = rms.Points.Count;
            Until(() => rms.Points.Count >= before + 4);
            // Only the last two intervals are used, so that the spacing is measured after the
            // switch to 1 second.
            double fastDays = (rms.Points[^1].X - rms.Points[^3].X) / 2;
            Assert.True(fastDays < 0.75 * defaultDays, $"{fastDays * 86400:F2} s against {defaultDays * 86400:F2} s");

            var statuses = new BlockingCollection<StatusPackageMessage>();
            // Status packages for this port serve as a clock to check that no points arrive after
            // stopping.
            WeakReferenceMessenger.Default.Register<StatusPackageMessage, string>(this, port.GetPortName(), (r, m) => statuses.Add(m));
            logging.StopLoggingCommand.Execute(null);
            WaitFor(statuses, m => true);
            // The first status after stopping lets an in-flight sample land; two more must add no
            // points.
            int stopped = rms.Points.Count;
            WaitFor(statuses, m => true);
            WaitFor(statuses, m => true);
            Assert.Equal(stopped, rms.Points.Count);
        }
    }
}
