/*
 * Shows live status and settings for one RCM port and passes the user's edits back to the device.
 * Status packages arrive through the messenger on a channel keyed by the port name and are turned
 * into display strings, colour brushes and the current selections. Selections set by the user go
 * out through the RCMCommunicator's save methods. The constructor attaches to the communicator's
 * events before it requests data, and the custom-name reply in turn asks for the firmware version,
 * so the two arrive in order. Self-test results arrive through the Test event and set the
 * pass/fail visibility and the time of the last test.
 */
using Talrizo.RCM.Hardware.RCM;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Media;
using System;
using System.Collections.ObjectModel;
using Talrizo.RCM.Modals;
using System.Windows;
using System.Windows.Input;
using Talrizo.RCM.Messages;

namespace Talrizo.RCM.ViewModels
{
    public class Info: ViewModelBase
    {
        private readonly RCMCommunicator rcm;
        private long _serialNumber;
        private string _customName;
        private string _relayTrip;
        private string _iec;
        private string _rangeMA;
        private string _frequencyRangeSelection;
        private string _ratedRcLimitSelection;
        private string _integrationTimeSelection;
        private string _lastTest;
        private string _rms;
        private string _supplyVoltage;
        private string _temperature;
        private Visibility _showTestOk;
        private Visibility _showTestFail;
        private double _firmwareVersion;
        private SolidColorBrush _temperatureColor;
        private SolidColorBrush _supplyVoltageColor;
        private bool isLoading;

        public ICommand ChangeNameCommand { get; }

        public ICommand StartTestCommand { get; }

        public bool IsLoading
        {
            get => isLoading;
            set
            {
                SetProperty(ref isLoading, value);
            }
        }

        public long SerialNumber
        {
            get => _serialNumber;
            set
            {
                SetProperty(ref _serialNumber, value);
            }
        }

        public double FirmwareVersion
        {
            get => _firmwareVersion;
            set
            {
                SetProperty(ref _firmwareVersion, value);
            }
        }

        public string LastTest
        {
            get => _lastTest;
            set
            {
                SetProperty(ref _lastTest, value);
            }
        }

        public Visibility ShowTestOk
        {
            get => _showTestOk;
            set
            {
                SetProperty(ref _showTestOk, value);
            }
        }

        public Visibility ShowTestFail
        {
            get => _showTestFail;
            set
            {
                SetProperty(ref _showTestFail, value);
            }
        }

        public string CustomName
        {
            get => _customName;
            set
            {
                // Every assignment, even of an unchanged name, is sent to the device through
                // SetCustomName before the bound value updates; names reported by the device go
                // through Rcm_CustomName instead.
                rcm.SetCustomName(value);
                SetProperty(ref _customName, value);
            }
        }

        public string RelayTrip
        {
            get => _relayTrip;
            set
            {
                SetProperty(ref _relayTrip, value);
            }
        }

        public string IEC
        {
            get => _iec;
            set
            {
                SetProperty(ref _iec, value);
            }
        }

        public string RangeMA
        {
            get => _rangeMA;
            set
            {
                SetProperty(ref _rangeMA, value);
            }
        }

        public string SupplyVoltage
        {
            get => _supplyVoltage;
            set
            {
                SetProperty(ref _supplyVoltage, value);
            }
        }

        public SolidColorBrush SupplyVoltageColor
        {
            get => _supplyVoltageColor;
            set
            {
                SetProperty(ref _supplyVoltageColor, value);
            }
        }

        public string Temperature
        {
            get => _temperature;
            set
            {
                SetProperty(ref _temperature, value);
            }
        }

        public SolidColorBrush TemperatureColor
        {
            get => _temperatureColor;
            set
            {
                SetProperty(ref _temperatureColor, value);
            }
        }

        public string RMS
        {
            get => _rms;
            set
            {
                SetProperty(ref _rms, value);
            }
        }

        public string FrequencyRangeSelection
        {
            get => _frequencyRangeSelection;
            set
            {
                // Like the other two selections, this value is saved to the device on every
                // assignment; values from status packages are written to the backing fields, so
                // they are not saved back.
                rcm.SaveFrequencyRangeSelection(value);
                SetProperty(ref _frequencyRangeSelection, value);
            }
        }

        public string RatedRcLimitSelection
        {
            get => _ratedRcLimitSelection;
            set
            {
                rcm.SaveRatedRcLimitSelection(value);
                SetProperty(ref _ratedRcLimitSelection, value);
            }
        }

        public string IntegrationTimeSelection
        {
            get => _integrationTimeSelection;
            set
            {
                rcm.SaveIntegrationTimeSelection(value);
                SetProperty(ref _integrationTimeSelection, value);
            }
        }

        public ObservableCollection<string> FrequencyRangeSelectionContent { get; private set; }

        public ObservableCollection<string> RatedRcLimitSelectionContent { get; private set; }

        public ObservableCollection<string> IntegrationTimeSelectionContent { get; private set; }

        public Info(String portName, RCMCommunicator rcm)
        {
            Name = "Info";
            this.rcm = rcm;
            // Event handlers are attached before the first requests below, so their replies are
            // not missed.
            rcm.Loading += Rcm_Loading;
            rcm.Test += Rcm_Test;
            rcm.CustomName += Rcm_CustomName;
            rcm.FirmwareVersion += Rcm_FirmwareVersion;
            ChangeNameCommand = new RelayCommand(OpenChangeNameModal);
            StartTestCommand = new RelayCommand(StartTest);
            TemperatureColor = new SolidColorBrush(Colors.White);
            // Before any test the OK mark is Hidden, keeping its layout space, and the fail mark
            // is Collapsed; after a test one of the two is Visible and the other Collapsed.
            ShowTestOk = Visibility.Hidden;
            ShowTestFail = Visibility.Collapsed;
            LastTest = "Never";
            FrequencyRangeSelectionContent = new ObservableCollection<string>()
            {
                "100 Hz",
                "2 kHz",
                "20 kHz",
                "100 kHz"
            };

            RatedRcLimitSelectionContent = new ObservableCollection<string>()
            {
                "30 mA",
                "100 mA",
                "300 mA",
                "500 mA",
                "1000 mA"
            };

            IntegrationTimeSelectionContent = new ObservableCollection<string>()
            {
                "100 ms",
                "400 ms",
                "1000 ms"
            };

            // The serial number is read once here by a direct call; status packages do not refresh
            // it.
            SerialNumber = rcm.GetSerialNumber();

            // Messages
            Messenger.Register<StatusPackageMessage, string>(this, portName, (recipient, message) =>
            {

                RMS = message.Value.RmsValue.ToString("F1") + "mA";
                RelayTrip = message.Value.RmsRelayTriggered ? "Yes" : "No";

                // Supply is OK only when UserError is 0, and temperature is OK only when
                // InternalError is false; the same tests pick the red or white brushes below.
                SupplyVoltage = message.Value.UserError == 0 ? "OK" : "ERROR";
                Temperature = message.Value.InternalError ? "ERROR" : "OK";

                // The brushes are created on the UI thread through the dispatcher, because an
                // unfrozen WPF brush can only be used on the thread that created it.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {

                    TemperatureColor = message.Value.InternalError
                    ? new SolidColorBrush(Colors.Red)
                    : new SolidColorBrush(Colors.White);

                    SupplyVoltageColor = message.Value.UserError == 0
                    ? new SolidColorBrush(Colors.White)
                    : new SolidColorBrush(Colors.Red);
                }));


                // The 500 mA and 1000 mA limits use the 0-2000 mA measuring range; every other
                // limit uses the 0-400 mA range.
                if (message.Value.RatedRcLimitSelection == "500 mA" || message.Value.RatedRcLimitSelection == "1000 mA")
                {
                    RangeMA = "0-2000mA";
                }
                else
                {
                    RangeMA = "0-400mA";
                }

                IEC = message.Value.RmsRelayValue.ToString("F1") + "mA";

                // Device values go straight into the backing fields, so the setters do not save
                // them back to the device; SetProperty still notifies the view when a value
                // changes.
                SetProperty(ref _ratedRcLimitSelection, message.Value.RatedRcLimitSelection, "RatedRcLimitSelection");
                SetProperty(ref _frequencyRangeSelection, message.Value.FrequencyRangeSelection, "FrequencyRangeSelection");
                SetProperty(ref _integrationTimeSelection, message.Value.IntegrationTimeSelection, "IntegrationTimeSelection");
            });

            // Starts the request chain: the name reply handled in Rcm_CustomName asks for the
            // firmware version.
            rcm.GetCustomName();
        }

        /// <summary>
        /// Stores the reported name without the setter, which would send it back to the device,
        /// then requests the firmware version so the two requests run in sequence.
        /// </summary>
        private void Rcm_CustomName(object sender, string e)
        {
            SetProperty(ref _customName, e, "CustomName");
            rcm.GetFirmwareVersion();
        }

        private void Rcm_FirmwareVersion(object sender, double e)
        {
            SetProperty(ref _firmwareVersion, e, "FirmwareVersion");
        }

        /// <summary>
        /// Shows the mark for the test result and records the local time of day it arrived as
        /// hh:mm:ss; the colons are escaped because TimeSpan custom formats reject unescaped
        /// literal characters.
        /// </summary>
        private void Rcm_Test(object sender, bool e)
        {
            if (e)
            {
                ShowTestOk = Visibility.Visible;
                ShowTestFail = Visibility.Collapsed;
            }
            else
            {
                ShowTestOk = Visibility.Collapsed;
                ShowTestFail = Visibility.Visible;
            }

            LastTest = DateTime.Now.TimeOfDay.ToString(@"hh\:mm\:ss");
        }

        public void StartTest()
        {
            rcm.StartTest();
        }

        /// <summary>
        /// Goes through CustomName, so the new name is sent to the device as well as shown.
        /// </summary>
        public void ChangeName(string name)
        {
            CustomName = name;
        }

        /// <summary>
        /// Mirrors the communicator's Loading flag into IsLoading through its backing field,
        /// notifying the view only on change.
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
        /// Opens the rename dialog modally with the current name and this view model; ShowDialog
        /// blocks until the dialog closes.
        /// </summary>
        private void OpenChangeNameModal()
        {
            var name = new Name(CustomName, this) { WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen };
            name.ShowDialog();
        }

        /// <summary>
        /// Unregisters this page only, which ends the status subscription made in the
        /// constructor; the pages of other devices share the messenger and keep theirs. The
        /// communicator's events are detached as well.
        /// </summary>
        public override void Dispose()
        {
            Messenger.UnregisterAll(this);
            rcm.Loading -= Rcm_Loading;
            rcm.Test -= Rcm_Test;
            rcm.CustomName -= Rcm_CustomName;
            rcm.FirmwareVersion -= Rcm_FirmwareVersion;
        }
    }
}
