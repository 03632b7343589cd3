/*
 * Holds the window's top-level tabs: the start tab, plus one MainInner for each serial port that
 * USBConnector reports. Port events add or remove tabs through the WPF dispatcher, so the bound
 * collection changes on the UI thread. Disposing it disposes each tab and then cleans up the
 * connector.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using Talrizo.RCM.Hardware;

namespace Talrizo.RCM.ViewModels
{
    public class MainWindow : ViewModelBase
    {
        private ObservableCollection<ViewModelBase> _tabItems = new ObservableCollection<ViewModelBase>();
        readonly USBConnector usbConnector;

        public MainWindow()
        {
            usbConnector = new USBConnector();
            usbConnector.SerialPortAdded += UsbConnector_SerialPortAdded;
            usbConnector.SerialPortRemoved += UsbConnector_SerialPortRemoved;
            // Handlers are attached before the timer starts, so no add or remove event is missed.
            usbConnector.StartTimer();

            TabItems.Add(new MainInner());
        }

        private void UsbConnector_SerialPortRemoved(object sender, string comPort)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Matches tabs by PortName. The start tab has no PortName, so removing a port
                // never disposes it. SingleOrDefault throws if two tabs share a port.
                var tab = TabItems.SingleOrDefault(x => x.PortName == comPort);

                if (tab != null)
                {
                    tab.Dispose();

                    TabItems.Remove(tab);
                }

            }));
        }

        private void UsbConnector_SerialPortAdded(object sender, CustomSerialPort customSerialPort)
        {
            // The communicator is created on the caller's thread, before the tab exists on the UI
            // thread.
            var rcm = new Hardware.RCM.RCMCommunicator(customSerialPort);

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                TabItems.Add(new MainInner(customSerialPort.GetPortName(), rcm));
            }));

            // Timers start right after the tab is queued, so they can run before the queued tab
            // has been added.
            rcm.StartTimers();
        }

        public ObservableCollection<ViewModelBase> TabItems
        {
            get => _tabItems;
            private set
            {
                _tabItems = value;
                OnPropertyChanged(nameof(TabItems));
            }
        }

        private ViewModelBase _selectedTab;
        private static Version AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version;
        public static string AssemblyVersionString => AssemblyVersion.Major + "." + AssemblyVersion.Minor + "." +
                                                      AssemblyVersion.Build + "." + AssemblyVersion.Revision;

        public ViewModelBase SelectedTab
        {
            get => _selectedTab;
            set
            {
                if (value == _selectedTab)
                    return;

                _selectedTab = value;
                OnPropertyChanged(nameof(SelectedTab));
            }
        }

        public override void Dispose()
        {
            foreach (var tab in TabItems)
            {
                tab.Dispose();
            }

            usbConnector.Cleanup();
        }
    }
}
