/*
 * Receives a captured block of integer samples from the RCM communicator, plots it against time
 * and plots its zero-padded FFT magnitude spectrum. From the same spectrum it derives a peak
 * value, the frequency of that peak and band-limited true RMS readings. The capture length chosen
 * in FftTimeSelection is sent with StartFFT, and it is read again when the FFtData event delivers
 * samples, where it also sets the zero-padding factor. The two OxyPlot models are built once in
 * the constructor and reused: each data event clears their single series, refills it and
 * invalidates the plot. The measurement selection is kept in step with the device through the
 * FftMeasurementSelection event and setter, and IsLoading mirrors the communicator's Loading
 * event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Talrizo.RCM.Hardware.RCM;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.Statistics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;

namespace Talrizo.RCM.ViewModels
{
    public class FFT : ViewModelBase
    {
        private string _fftTimeSelection;
        private string _fftMeasurementSelection;
        private string _FFT_TRMS_DC_to_100Hz;
        private string _FFT_TRMS_DC_to_2kHz;
        private string _FFT_TRMS_DC_to_20kHz;
        private string _FFT_TRMS_DC_to_100kHz;
        private string _change_axis_button_text;
        private bool isLoading;
        private double _debug_data_points_recived;
        private double _debug_data_points_max;
        /// <summary>
        /// Sampling rate in samples per second; every time and frequency value below is derived
        /// from it, e.g. Ts = 1 / 84242 ≈ 11.87 µs per sample.
        /// </summary>
        private static readonly double Fs = 84242; //84242
        private static readonly double Ts = 1 / Fs;
        private static readonly double resulutionFactor = (1 / Fs);
        private readonly RCMCommunicator rcm;

        public bool IsLoading
        {
            get => isLoading;
            set
            {
                SetProperty(ref isLoading, value);
            }
        }

        public string ChangeAxisButtonText
        {
            get => _change_axis_button_text;
            set
            {
                SetProperty(ref _change_axis_button_text, value);
            }
        }

        public double Debug_data_points_recived
        {
            get => _debug_data_points_recived;
            set
            {
                SetProperty(ref _debug_data_points_recived, value);
            }
        }

        public double Debug_data_points_max
        {
            get => _debug_data_points_max;
            set
            {
                SetProperty(ref _debug_data_points_max, value);
            }
        }

        public string FFT_TRMS_DC_to_100Hz
        {
            get => _FFT_TRMS_DC_to_100Hz;
            set
            {
                SetProperty(ref _FFT_TRMS_DC_to_100Hz, value);
            }
        }

        public string FFT_TRMS_DC_to_2kHz
        {
            get => _FFT_TRMS_DC_to_2kHz;
            set
            {
                SetProperty(ref _FFT_TRMS_DC_to_2kHz, value);
            }
        }

        public string FFT_TRMS_DC_to_20kHz
        {
            get => _FFT_TRMS_DC_to_20kHz;
            set
            {
                SetProperty(ref _FFT_TRMS_DC_to_20kHz, value);
            }
        }

        public string FFT_TRMS_DC_to_100kHz
        {
            get => _FFT_TRMS_DC_to_100kHz;
            set
            {
                SetProperty(ref _FFT_TRMS_DC_to_100kHz, value);
            }
        }

        public string FftTimeSelection
        {
            get => _fftTimeSelection;
            set
            {
                SetProperty(ref _fftTimeSelection, value);
            }
        }

        public string FftMeasurementSelection
        {
            get => _fftMeasurementSelection;
            set
            {
                // Every assignment, even of the current value, is sent to the device through
                // SaveFftMeasurementSelection before the bound value is updated; values reported by
                // the device go through Rcm_FftMeasurementSelection instead, so they are not sent
                // back.
                rcm.SaveFftMeasurementSelection(value);
                SetProperty(ref _fftMeasurementSelection, value);
            }
        }

        public PlotModel PlotModelSignal { get; set; }
        public PlotModel PlotModelFFT { get; set; }

        public ObservableCollection<string> FftTimeSelectionContent { get; private set; }
        public ObservableCollection<string> FftMeasurementContent { get; private set; }

       public ICommand StartFFTCommand { get; }

       public ICommand ChangeXAxisCommand { get; }

       public ICommand ResetViewSignalCommand { get; }

       public ICommand ResetViewFFTCommand { get; }

       public ICommand CopyViewSignalToClipboardCommand { get; }

       public ICommand CopyViewFftToClipboardCommand { get; }

        public FFT(RCMCommunicator rcm)
        {
            Name = "FFT";
            this.rcm = rcm;

            // Default capture length; the text must match one of the cases in GetFFtTimeSelected,
            // otherwise 10 s is used.
            FftTimeSelection = "2 sec";

            // Handlers are attached before the GetFftMeasurementSelection request at the end of the
            // constructor, so a selection the communicator reports through FftMeasurementSelection
            // is not missed.
            rcm.Loading += Rcm_Loading;
            rcm.FftMeasurementSelection += Rcm_FftMeasurementSelection;

            StartFFTCommand = new RelayCommand(StartFFT);

            ChangeXAxisCommand = new RelayCommand(ChangeXAxis);

            ResetViewSignalCommand = new RelayCommand(ResetViewSignal);

            ResetViewFFTCommand = new RelayCommand(ResetViewFFT);

            CopyViewSignalToClipboardCommand = new RelayCommand(CopyViewSignalToClipboard);

            CopyViewFftToClipboardCommand = new RelayCommand(CopyViewFftToClipboard);

            PlotModelSignal = new PlotModel{Background = OxyColors.White};

            // The key FirstYAxe ties each LineSeries to this vertical axis through its YAxisKey.
            PlotModelSignal.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                FontSize = 15,
                Title = "Signal amplitude [mA]",
                Key = "FirstYAxe",
                MajorGridlineStyle = LineStyle.None
            });

            // The time axis opens on the first 0.1 s, and AbsoluteMinimum stops panning below
            // zero.
            PlotModelSignal.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom, 
                FontSize = 15, 
                AbsoluteMinimum = 0, 
                Minimum = 0,
                Maximum = 0.1,
                Title = "Time [s]",
                MajorGridlineStyle = LineStyle.None
            });

            PlotModelSignal.Series.Add(new LineSeries {LineStyle = LineStyle.Solid, FontSize = 15, YAxisKey = "FirstYAxe",Color = OxyColor.FromRgb(6,214,160)});

            PlotModelFFT = new PlotModel{Background = OxyColors.White};

            PlotModelFFT.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                FontSize = 15,
                Title = "Signal amplitude [mA]",
                Key = "FirstYAxe",
                MajorGridlineStyle = LineStyle.None
            });

            // A logarithmic axis cannot show zero or negative values, so its view is limited to 1
            // Hz and above; ChangeXAxis rebuilds this axis, so both definitions should be kept
            // alike.
            PlotModelFFT.Axes.Add(new LogarithmicAxis
            {
                Position = AxisPosition.Bottom,
                AbsoluteMinimum = 1,
                FontSize = 15,
                Title = "Frequency [Hz]",
                MajorGridlineStyle = LineStyle.None
            });

            PlotModelFFT.Series.Add(new LineSeries {LineStyle = LineStyle.Solid, FontSize = 15, Title = "Frequency [Hz]", YAxisKey = "FirstYAxe", Color = OxyColor.FromRgb(17, 138, 178)});

            PlotModelFFT.Series[0].Title = "FFT1";

            rcm.FFtData += Rcm_FFtData;

            FftTimeSelectionContent = new ObservableCollection<string>()
            {
                "2 sec",
                "5 sec",
                "10 sec",
                "15 sec",
                "20 sec"
            };
            FftMeasurementContent = new ObservableCollection<string>()
            {
                "Analog Full BW",
               "Analog w. selected frequency range",
               "Relay Filtered"
            };

            FFT_TRMS_DC_to_100Hz = "-";
            FFT_TRMS_DC_to_2kHz = "-";
            FFT_TRMS_DC_to_20kHz = "-";
            FFT_TRMS_DC_to_100kHz = "-";
            ChangeAxisButtonText = "Linear x axis";
            rcm.GetFftMeasurementSelection();
        }

        /// <summary>
        /// Applies a selection reported by the device to the backing field, bypassing the setter so
        /// it is not saved back to the device, while SetProperty still notifies the view.
        /// </summary>
        private void Rcm_FftMeasurementSelection(object sender, string e)
        {
            SetProperty(ref _fftMeasurementSelection, e, "FftMeasurementSelection");
        }

        /// <summary>
        /// Mirrors the communicator's Loading flag into IsLoading, notifying the view only when the
        /// value changes.
        /// </summary>
        private void Rcm_Loading(object sender, bool e)
        {
            if (e)
            {
                SetProperty(ref isLoading, true, "IsLoading");
            }
            else
            {
                SetProperty(ref isLoading, false, "IsLoading");
            }
        }

        /// <summary>
        /// Handles one captured block: it trims the samples, plots them with their TRMS, computes
        /// and plots the spectrum, then fills the peak title, the band TRMS strings and the debug
        /// counters. The list is changed in place, so the sender's list is trimmed too.
        /// </summary>
        private void Rcm_FFtData(object sender, List<int> data)
        {
            var signalSeries = (LineSeries) PlotModelSignal.Series[0];
            var fftSeries = (LineSeries) PlotModelFFT.Series[0];

            signalSeries.Points.Clear();
            fftSeries.Points.Clear();

            // Blocks longer than 2000 samples lose 1000 samples at each end, e.g. a 2 s block of
            // 168484 samples becomes 166484; shorter blocks are used whole. All later counts and
            // frequencies use the trimmed length.
            if (data.Count > 2000)
            {
              data.RemoveRange(0, 1000);
              data.RemoveRange(data.Count-1000, 1000);
            }

            // Time-domain TRMS of the trimmed samples, computed by MathNet's RootMeanSquare over
            // the values converted to double and shown in the signal title rounded to whole mA.
            var trms = data.Select(x => (double)x).ToList().RootMeanSquare();

            PlotModelSignal.Title = "TRMS: " + trms.ToString("F0") + "mA";
            
            for (var index = 0; index < data.Count; index++)
            {
                // The x position is the sample index times the sample period, so index 84242 lands
                // at 1 s.
                signalSeries.Points.Add(new DataPoint(index * Ts, data[index]));
            }

            var resFactor = 10;

            // The padding factor follows the selection at the moment data arrives, not the one
            // sent with StartFFT. GetFFtTimeSelected always returns one of these five values, so
            // one branch always replaces the initial 10. Longer captures get a smaller factor,
            // e.g. 2 s pads by 10 and 20 s by 3, so the transform length is the sample count times
            // that factor.
            var FFtTimeSelected = GetFFtTimeSelected();

            if (FFtTimeSelected == 2) resFactor = 10;

            if (FFtTimeSelected == 5) resFactor = 7;

            if (FFtTimeSelected == 10) resFactor = 5;

            if (FFtTimeSelected == 15) resFactor = 4;

            if (FFtTimeSelected == 20) resFactor = 3;


            var magnitudes = GetFFTMagnitudes(data, resFactor);
            // Keeps the first Count / 2 + 1 magnitudes and drops the mirrored upper half. Example:
            // 166484 samples padded by 10 give 1664840 magnitudes, of which 832421 are kept,
            // reaching Fs / 2 = 42121 Hz.
            magnitudes.RemoveRange(magnitudes.Count / 2 + 1, magnitudes.Count - (magnitudes.Count / 2 + 1));
         
            // The list constructor copies the values, so the squaring below, which overwrites
            // magnitudes, leaves this copy for plotting and for the peak search.
            var plottedMagnitudes = new List<double>(magnitudes);

            for (var index = 0; index < magnitudes.Count; index++)
            {
                // Only the plotted copy has its first resFactor values halved; the band TRMS sums
                // below use the unhalved magnitudes.
                if (index < resFactor) plottedMagnitudes[index] = plottedMagnitudes[index] / 2;
                // Point spacing is Fs / (Count × resFactor), the bin width of the padded
                // transform; with 166484 samples and factor 10 that is about 0.0506 Hz per index.
                fftSeries.Points.Add(new DataPoint(index*(Fs/data.Count)/resFactor, plottedMagnitudes[index])); 
            }


            //max and peak
            var max = plottedMagnitudes.Max();
            // The frequency of the largest plotted value is its first index times the same
            // spacing; the peak is read after the halving above.
            var frequency = plottedMagnitudes.IndexOf(max) * (Fs / data.Count) / resFactor;
            // Peak-to-RMS ratio of a sinusoid.
            var rms = max / Math.Sqrt(2);

            // Turns each magnitude into a power share: index 0 is squared as is, and every other
            // index as (value / √2)², the mean square of a sine with that amplitude. Dividing by
            // resFactor removes the growth in summed squared magnitudes that comes from padding to
            // resFactor times the length, so the band sums come out as mean-square values of the
            // block.
            for (var index = 0; index < magnitudes.Count; index++)
            {
                if (index == 0)
                {
                    magnitudes[index] = Math.Pow(magnitudes[index], 2) / resFactor;
                }
                else
                {
                    magnitudes[index] = Math.Pow(magnitudes[index] / Math.Sqrt(2), 2) / resFactor;
                }
            }


            // Upper cut-off indices for the three bands; 1 marks "not found yet", and each becomes
            // the first index whose frequency exceeds its limit.
            var fftTo100Hz = 1;
            var fftTo2000 = 1;
            var fftTo20000 = 1;

            for (var index = 0; index < magnitudes.Count; index++)
            {
                // Same spacing as the plot: at about 0.0506 Hz per index, 100 Hz is first exceeded
                // at index 1977, so the first band sums indices 0 to 1976.
                var currentFrequency = index * (Fs / data.Count) / resFactor;

                if (currentFrequency > 100 && fftTo100Hz == 1)
                {
                    fftTo100Hz = index;
                }
                if (currentFrequency > 2000 && fftTo2000 == 1)
                {
                    fftTo2000 = index;
                }
                if (currentFrequency > 20000 && fftTo20000 == 1)
                {
                    fftTo20000 = index;
                }



            }


            // Each band's TRMS is the square root of the summed power shares below its cut-off
            // index (GetRange excludes the cut-off itself), formatted to one decimal place.
            FFT_TRMS_DC_to_100Hz = Math.Sqrt((magnitudes.GetRange(0,fftTo100Hz)).Sum()).ToString("F1")+  "mA";
            FFT_TRMS_DC_to_2kHz = Math.Sqrt(magnitudes.GetRange(0, fftTo2000).Sum()).ToString("F1") + "mA";
            FFT_TRMS_DC_to_20kHz = Math.Sqrt(magnitudes.GetRange(0, fftTo20000).Sum()).ToString("F1") + "mA";
            // The widest band sums every kept index, up to about Fs / 2 ≈ 42.1 kHz.
            FFT_TRMS_DC_to_100kHz = Math.Sqrt(magnitudes.Sum()).ToString("F1") + "mA";



            // Below 1 Hz the peak is treated as a steady level whose RMS equals the peak, so max
            // is shown for both; otherwise the sine ratio computed above is used.
            if (frequency < 1)
            {
                PlotModelFFT.Title = "Peak: " + max.ToString("F0") + "mA / RMS: " + max.ToString("F0") + "mA at "+ frequency.ToString("F0") + "Hz";
            }
            else
            {
                PlotModelFFT.Title = "Peak: " + max.ToString("F0") + "mA / RMS: " + rms.ToString("F0") + "mA at " + frequency.ToString("F0") + "Hz";
            }

            // Redraws both plots; passing true makes OxyPlot also take up the refilled series
            // data.
            PlotModelSignal.InvalidatePlot(true);
            PlotModelFFT.InvalidatePlot(true);

            // This count is taken after trimming, so a full 2 s block shows 166484 against the
            // expected 168484 set below.
            Debug_data_points_recived = data.Count;

            // Expected sample count, Fs times the selected seconds; a selection not listed here
            // leaves the previous value.
            var FFtTime = FftTimeSelection;

            if (FFtTime == "2 sec")
            {
                Debug_data_points_max = Fs*2;
            }

            if (FFtTime == "5 sec")
            {
                Debug_data_points_max = Fs * 5;
            }

            if (FFtTime == "10 sec")
            {
                Debug_data_points_max = Fs * 10;
            }

            if (FFtTime == "15 sec")
            {
                Debug_data_points_max = Fs * 15;
            }

            if (FFtTime == "20 sec")
            {
                Debug_data_points_max = Fs * 20;
            }
        }

        /// <summary>
        /// Zero-pads the samples to resFactor times their length and transforms them with MathNet's
        /// unscaled forward FFT. It returns the magnitudes of every bin from DC on, Count × resFactor
        /// values in all. Each is divided by Count / 2 of the unpadded count, so a sine of
        /// amplitude A gives about A at its bin whatever the padding.
        /// </summary>
        private List<double> GetFFTMagnitudes(List<int> input, int resFactor)
        {
            var arr = new Complex[input.Count * resFactor];

            for (var i = 0; i < input.Count; i++)
            {
                arr[i] = new Complex(input[i], 0);
            }

            for (var i = input.Count; i < arr.Length; i++)
            {
                arr[i] = new Complex(0, 0);
            }

            Fourier.Forward(arr, FourierOptions.NoScaling);

           var output = new List<double>();

            for (var i = 0; i < arr.Length; i++)
            {
                output.Add(Complex.Abs(arr[i] / (input.Count / 2)));
            }

            return output;
        }

        /// <summary>
        /// Sends the selected capture length in seconds to the device; the samples are handled when
        /// the communicator raises FFtData.
        /// </summary>
        private void StartFFT()
        {
            rcm.StartFFT(GetFFtTimeSelected());
        }

        /// <summary>
        /// Maps the capture-length text to seconds, falling back to 10 for any text not listed,
        /// including null.
        /// </summary>
        private int GetFFtTimeSelected()
        {
            int fftTime = 10;
            switch (FftTimeSelection)
            {
                case "2 sec":
                    fftTime = 2;
                    break;
                case "5 sec":
                    fftTime = 5;
                    break;
                case "10 sec":
                    fftTime = 10;
                    break;
                case "15 sec":
                    fftTime = 15;
                    break;
                case "20 sec":
                    fftTime = 20;
                    break;
            }

            return fftTime;
        }

        /// <summary>
        /// Restores the automatic axis ranges after zooming or panning, then redraws.
        /// </summary>
        private void ResetViewFFT()
        {
            PlotModelFFT.ResetAllAxes();
            PlotModelFFT.InvalidatePlot(true);
        }

        /// <summary>
        /// Renders the signal plot to a fixed 800 × 400 bitmap, whatever its size on screen, and
        /// places it on the clipboard.
        /// </summary>
        private void CopyViewSignalToClipboard()
        {
            var pngExporter = new PngExporter { Width = 800, Height = 400 };
            var bitmap = pngExporter.ExportToBitmap(PlotModelSignal);

            Clipboard.SetImage(bitmap);
        }

        private void CopyViewFftToClipboard()
        {
            var pngExporter = new PngExporter { Width = 800, Height = 400 };
            var bitmap = pngExporter.ExportToBitmap(PlotModelFFT);

            Clipboard.SetImage(bitmap);
        }

        private void ResetViewSignal()
        {
            PlotModelSignal.ResetAllAxes();
            PlotModelSignal.InvalidatePlot(true);
        }

        /// <summary>
        /// Swaps the frequency axis between logarithmic and linear by replacing Axes[1], the bottom
        /// axis that the constructor adds second, so the new axis starts unzoomed. The linear axis
        /// may start at 0 Hz, the logarithmic one only at 1 Hz, and the button text names the scale
        /// the next click switches to.
        /// </summary>
        private void ChangeXAxis()
        {
            if (PlotModelFFT.Axes[1].GetType() == typeof(LogarithmicAxis))
            {
                PlotModelFFT.Axes[1] = new LinearAxis
                {
                    Position = AxisPosition.Bottom,
                    AbsoluteMinimum = 0,
                    FontSize = 15,
                    Title = "Frequency [Hz]",
                    MajorGridlineStyle = LineStyle.None
                };

                ChangeAxisButtonText = "Logarithmic x axis";

                
            }
            else
            {
                PlotModelFFT.Axes[1] = new LogarithmicAxis
                {
                    Position = AxisPosition.Bottom,
                    AbsoluteMinimum = 1,
                    FontSize = 15,
                    Title = "Frequency [Hz]",
                    MajorGridlineStyle = LineStyle.None
                };

                ChangeAxisButtonText = "Linear x axis";
            }

            PlotModelFFT.InvalidatePlot(true);
        }

        /// <summary>
        /// Detaches the handlers attached in the constructor, so later captures and reports no
        /// longer update this page.
        /// </summary>
        public override void Dispose()
        {
            rcm.FFtData -= Rcm_FFtData;
            rcm.Loading -= Rcm_Loading;
            rcm.FftMeasurementSelection -= Rcm_FftMeasurementSelection;
        }
    }
}
