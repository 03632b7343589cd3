/*
 * Holds the tab set shown for one device, or for the start page when built without a device. The
 * device constructor names the tab from the device's custom name or serial number and picks its
 * pages from the serial number. It follows later custom-name changes through the communicator's
 * CustomName event. Disposing it disposes the communicator and every page.
 */
using System;
using System.Collections.ObjectModel;
using Talrizo.RCM.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrizo.RCM.ViewModels
{
    public class MainInner : ViewModelBase
    {
        private ObservableCollection<ViewModelBase> _tabItems = new ObservableCollection<ViewModelBase>();
        private ViewModelBase _selectedTab;
        private Hardware.RCM.RCMCommunicator rcm;

        public MainInner()
        {
            Name = "Start";

            TabItems.Add(new AboutUs());
            TabItems.Add(new ResidualCurrentMonitoring());
            TabItems.Add(new Contact());

            SelectedTab = TabItems[0];
        }

        /// <summary>
        /// Device tab. The communicator is stored so later CustomName events can read the serial
        /// number again. Dispose also uses it to release the device.
        /// </summary>
        public MainInner(string portName, Hardware.RCM.RCMCommunicator rcm)
        {
            PortName = portName;
            var serialNumber = rcm.GetSerialNumber();
            SetTabName(rcm.GetStartName(), serialNumber);
            this.rcm = rcm;

            // Keeps the tab caption in step when the device reports a new custom name.
            rcm.CustomName += Rcm_CustomName;

            // Only compatible serial numbers get the Info, FFT and DataLogging pages. Any other
            // device gets a single NotSupported page.
            if (CompatibleHardware(serialNumber.ToString()))
            {
                TabItems.Add(new Info(portName, rcm));
                TabItems.Add(new FFT(rcm));
                TabItems.Add(new DataLogging(portName, rcm));
            }
            else
            {
                TabItems.Add(new NotSupported());
            }

            SelectedTab = TabItems[0];
        }

        /// <summary>
        /// Example: "12348035" has length 8, and the characters at index 4 to 6 are "803", so it
        /// counts as compatible. A serial number of 7 digits or fewer is never compatible.
        /// </summary>
        private static bool CompatibleHardware(string serialNumber) =>
            serialNumber.Length > 7 && serialNumber.Substring(4, 3) == "803";

        /// <summary>
        /// Example: "  Workshop Floor 2 " trims to 16 characters and becomes "Workshop F...". A
        /// blank name falls back to the serial number.
        /// </summary>
        private void SetTabName(string customName, long serialNumber)
        {
            customName = customName.Trim();

            if (customName.Length > 10)
            {
                customName = customName.Substring(0, 10) + "...";
            }

            Name = string.IsNullOrWhiteSpace(customName) ? serialNumber.ToString() : customName;
        }

        private void Rcm_CustomName(object sender, string e)
        {
            SetTabName(e, rcm.GetSerialNumber());
        }

        public ObservableCollection<ViewModelBase> TabItems
        {
            get => _tabItems;
            set => SetProperty(ref _tabItems, value);
        }

        public ViewModelBase SelectedTab
        {
            get => _selectedTab;
            set => SetProperty(ref _selectedTab, value);
        }

        public override void Dispose()
        {
            // The start tab has no communicator, so rcm is null there.
            rcm?.Dispose();

            foreach (var viewModelBase in TabItems)
            {
                viewModelBase?.Dispose();
            }
        }
    }
}
