/*
 * Logs each status package that arrives for one serial port while logging is on. The RMS value,
 * relay state and local receive time go into three parallel lists for CSV export, and into two
 * chart series that hold at most 1000 points each. Commands from the view start, stop, save, copy
 * and reset. The sample-time selection is forwarded to the communicator as a number of seconds,
 * and the communicator's Loading event drives IsLoading. StartLogging must run before any sample
 * is kept, because the message handler ignores packages while IsLogging is false.
 */
using Talrizo.RCM.Hardware.RCM;
using Talrizo.RCM.Messages;

using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Talrizo.RCM.ViewModels;

public class DataLogging : ViewModelBase
{

    public PlotModel PlotModelLogging { get; set; }

    public ICommand StartLoggingCommand { get; }
    public ICommand StopLoggingCommand { get; }
    public ICommand SaveDataToFileCommand { get; }
    public ICommand CopyViewToClipboardCommand { get; }
    public ICommand ResetViewCommand { get; }

    /// <summary>
    /// Mirrors the communicator's Loading event through Rcm_Loading.
    /// </summary>
    public bool IsLoading
    {
        get
        {
            return isLoading; // return field with (Get)
        }

        set
        {
            SetProperty(ref isLoading, value); // set both field and raise event (Set)
        }
    }

    public bool IsLogging
    {
        get
        {
            return isLogging; // return field with (Get)
        }

        set
        {
            SetProperty(ref isLogging, value); // set both field and raise event (Set)
        }
    }


    /// <summary>
    /// Kept as the opposite of IsLogging by StartLogging, StopLogging and SaveDataToFile, which
    /// always set the two together.
    /// </summary>
    public bool IsNotLogging
    {
        get
        {
            return isNotLogging; // return field with (Get)
        }

        set
        {
            SetProperty(ref isNotLogging, value); // set both field and raise event (Set)
        }
    }


    public string LoggingSince
    {
        get
        {
            return _loggingSince; // return field with (Get)
        }

        set
        {
            SetProperty(ref _loggingSince, value); // set both field and raise event (Set)
        }
    }

    public string RelayLastTriggered
    {
        get
        {
            return _relayLastTriggered; // return field with (Get)
        }

        set
        {

            SetProperty(ref _relayLastTriggered, value); // set both field and raise event (Set)
        }
    }

    /// <summary>
    /// Counts changes of the relay from not triggered to triggered, not the number of packages that
    /// report a trigger.
    /// </summary>
    public long NumbeOfTimeRelayTriggered
    {
        get
        {
            return _numbeOfTimeRelayTriggered; // return field with (Get)
        }

        set
        {

            SetProperty(ref _numbeOfTimeRelayTriggered, value); // set both field and raise event (Set)

        }
    }

    /// <summary>
    /// Only the five listed strings send a new period to the communicator; any other string is
    /// still stored but sends nothing. Example: selecting "10 sec" calls
    /// ChangeStatusPackageTimer(10) before the new text is stored and bindings are notified.
    /// </summary>
    public string SamleTimeSelection
    {
        get
        {
            return _sampleTime; // return field with (Get)
        }

        set
        {
            switch (value)
            {
                case "1 sec":
                    rcm.ChangeStatusPackageTimer(1);
                    break;
                case "2 sec":
                    rcm.ChangeStatusPackageTimer(2);
                    break;
                case "5 sec":
                    rcm.ChangeStatusPackageTimer(5);
                    break;
                case "10 sec":
                    rcm.ChangeStatusPackageTimer(10);
                    break;
                case "60 sec":
                    rcm.ChangeStatusPackageTimer(60);
                    break;
            }
            SetProperty(ref _sampleTime, value);
        }
    }

    private RCMCommunicator rcm;

    public ObservableCollection<string> SamleTimeContent { get; private set; }

    private bool isLoading;
    private bool isLogging;
    private bool isNotLogging = true;

    /// <summary>
    /// These three lists grow in step, one entry per logged package, so index i in each describes
    /// the same sample; unlike the chart series they are not capped.
    /// </summary>
    private List<double> RmsValues;
    private List<bool> RelayTriggeredValues;
    private List<DateTime> DateTimes;
    private string _sampleTime;
    private string _loggingSince;
    private string _relayLastTriggered;
    private long _numbeOfTimeRelayTriggered;

    public DataLogging(string portName, RCMCommunicator rcm)
    {
        Name = "Data Logging";
        this.rcm = rcm;
        // Set on the field rather than through SamleTimeSelection, so building the view model
        // sends no timer change to the communicator.
        _sampleTime = "2 sec";
        rcm.Loading += Rcm_Loading;
        LoggingSince = "Never";
        RelayLastTriggered = "Never";
        RmsValues = new List<double>();
        RelayTriggeredValues = new List<bool>();
        DateTimes = new List<DateTime>();

        StartLoggingCommand = new RelayCommand(StartLogging);
        StopLoggingCommand = new RelayCommand(StopLogging);
        SaveDataToFileCommand = new RelayCommand(SaveDataToFile);
        CopyViewToClipboardCommand = new RelayCommand(CopyViewToClipboard);
        ResetViewCommand = new RelayCommand(ResetView);
        PlotModelLogging = new PlotModel();
        PlotModelLogging.Background = OxyColors.White;

        // The left axis carries the RMS series and the right axis the relay series; each series
        // picks its axis through the FirstYAxe or SecondYAxe key.
        PlotModelLogging.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Key = "FirstYAxe",
            FontSize = 15,
            Title = "TRMS [mA]",
            MajorGridlineStyle = LineStyle.None
        });
        // A fixed range of -0.1 to 1.1 with step 1 keeps the relay's 0 and 1 points just inside
        // the plot and labels only whole values.
        PlotModelLogging.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Right,
            MajorStep = 1,
            MinorStep = 1,
            Minimum = -0.1,
            Maximum = 1.1,
            Key = "SecondYAxe",
            FontSize = 15,
            Title = "Relay",
            MajorGridlineStyle = LineStyle.None
        });
        PlotModelLogging.Axes.Add(new DateTimeAxis
        {
            Position = AxisPosition.Bottom,
            Title = "Time [s]",
            FontSize = 15,
            MajorGridlineStyle = LineStyle.None
        });

        PlotModelLogging.Series.Add(new LineSeries
        {
            LineStyle = LineStyle.Solid,
            Title = "TRMS",
            MarkerType = MarkerType.Circle,
            YAxisKey = "FirstYAxe",
            FontSize = 15,
            Color = OxyColor.FromRgb(17, 138, 178)
        });

        // Limit 0.5 lies between the relay's 0 and 1 values, so the two states are drawn in
        // different colors.
        PlotModelLogging.Series.Add(new TwoColorLineSeries
        {
            LineStyle = LineStyle.Solid,
            Title = "Relay",
            MarkerType = MarkerType.Circle,
            Dashes = new double[] { 1 },
            Limit = 0.5,
            FontSize = 15,
            YAxisKey = "SecondYAxe",
            Color = OxyColor.FromRgb(6, 214, 160),
            Color2 = OxyColor.FromRgb(239, 71, 111)

        }); ;

        PlotModelLogging.IsLegendVisible = true;
        PlotModelLogging.Legends.Add(new Legend
        {
            LegendBackground = OxyColor.FromAColor(220, OxyColors.White),
            LegendBorder = OxyColors.Black,
            LegendBorderThickness = 1,
            LegendPlacement = LegendPlacement.Inside,
            LegendPosition = LegendPosition.BottomCenter,
            LegendOrientation = LegendOrientation.Horizontal,
            LegendLineSpacing = 8,
            LegendMaxWidth = 1000,
            LegendFontSize = 12
        });

        // The port name is the token, so only status packages sent for this port reach the
        // handler; packages that arrive while not logging are dropped, not buffered.
        Messenger.Register<StatusPackageMessage, string>(this, portName, (recipient, message) =>
        {
            if (IsLogging)
            {
                RmsValues.Add(message.Value.RmsValue);
                RelayTriggeredValues.Add(message.Value.RmsRelayTriggered);
                DateTimes.Add(DateTime.Now);

                if (message.Value.RmsRelayTriggered)
                {
                    // This runs after the new value was added, so [^2] is the previous sample and
                    // only a rising edge counts. Example: relay states false, true, true, false,
                    // true give a count of 2 and update the last-triggered time twice.
                    if (RelayTriggeredValues.Count < 2 || !RelayTriggeredValues[^2])
                    {
                        RelayLastTriggered = DateTime.Now.ToString();
                        NumbeOfTimeRelayTriggered++;
                    }
                }

                var rmsSeries = (LineSeries)PlotModelLogging.Series[0];
                // The chart keeps at most 1000 points per series by dropping the oldest, while the
                // lists above keep every sample for the CSV.
                if (rmsSeries.Points.Count >= 1000)
                {
                    rmsSeries.Points.RemoveAt(0);
                }
                rmsSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.Now), message.Value.RmsValue));

                var relaySeries = (TwoColorLineSeries)PlotModelLogging.Series[1];
                if (relaySeries.Points.Count >= 1000)
                {
                    relaySeries.Points.RemoveAt(0);
                }
                relaySeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.Now), message.Value.RmsRelayTriggered ? 1 : 0));

                // Passing true makes OxyPlot re-read the series points before redrawing.
                PlotModelLogging.InvalidatePlot(true);
            }
        });

        SamleTimeContent = new ObservableCollection<string> { "1 sec", "2 sec", "5 sec", "10 sec", "60 sec" };
    }

    private void StartLogging()
    {
        // When logging is already running this only sets the flags again, so a second start does
        // not wipe the log. Otherwise all earlier samples, chart points and trigger counts are
        // cleared, so a stop followed by a start begins a fresh log rather than resuming.
        if (!IsLogging)
        {
            RmsValues.Clear();
            RelayTriggeredValues.Clear();
            DateTimes.Clear();

            ((LineSeries)PlotModelLogging.Series[0]).Points.Clear();
            ((TwoColorLineSeries)PlotModelLogging.Series[1]).Points.Clear();

            PlotModelLogging.InvalidatePlot(true);

            LoggingSince = DateTime.Now.ToString();
            NumbeOfTimeRelayTriggered = 0;
            RelayLastTriggered = "Never";
        }
        IsLogging = true;
        IsNotLogging = false;
    }

    private void StopLogging()
    {
        IsLogging = false;
        IsNotLogging = true;
    }

    void SaveDataToFile()
    {

        // Logging stops before the dialog opens, so the handler adds nothing to the lists while
        // they are written.
        IsLogging = false;
        IsNotLogging = true;

        SaveFileDialog saveFileDialog = new SaveFileDialog();

        saveFileDialog.DefaultExt = "csv";
        saveFileDialog.Filter = "CSV (*.csv)|*.csv";
        saveFileDialog.AddExtension = true;
        // The default name uses the last sample's day, full month name and year, or plain "Log"
        // when nothing was recorded.
        saveFileDialog.FileName = (DateTimes.Count) > 0 ? "Log " + DateTimes[^1].ToString("dd MMMM yyyy") : "Log";

        if (saveFileDialog.ShowDialog() == true)
        {
            StringBuilder csv = new StringBuilder();

            // Fields are separated by semicolons. Timestamps and RMS numbers use the current
            // culture's format, and the relay column is True or False.
            csv.AppendLine("TimeStamp;Relay Triggered;TRMS");
            for (int i = 0; i < RmsValues.Count; i++)
            {

                csv.AppendLine(DateTimes[i].ToString() + ";" + RelayTriggeredValues[i] + ";" + RmsValues[i]);

            }

            // Replaces any existing file of that name; nothing is written if the dialog is
            // cancelled.
            File.WriteAllText(saveFileDialog.FileName, csv.ToString());
        }


    }

    private void CopyViewToClipboard()
    {
        // The image is rendered at a fixed 800 by 400 pixels, whatever the size of the chart on
        // screen.
        var exporter = new PngExporter { Width = 800, Height = 400 };
        var bitmap = exporter.ExportToBitmap(PlotModelLogging);
        Clipboard.SetImage(bitmap);

    }

    private void ResetView()
    {

        // Undoes any zoom or pan so the axes fit the data again.
        PlotModelLogging.ResetAllAxes();
        PlotModelLogging.InvalidatePlot(true);
    }
    private void Rcm_Loading(object sender, bool e)
    {
        if (e == true)
        {
            // The field is set together with the property name, so bindings on IsLoading are
            // notified just as if the property itself were set.
            SetProperty(ref isLoading, true, "IsLoading");
        }
        else
            SetProperty(ref isLoading, false, "IsLoading");
    }

    /// <summary>
    /// Ends the status subscription and detaches the Loading handler made in the constructor.
    /// </summary>
    public override void Dispose()
    {
        Messenger.UnregisterAll(this);
        rcm.Loading -= Rcm_Loading;
    }
}
