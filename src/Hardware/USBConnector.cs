/*
 * Polls WMI for the serial ports of one USB vendor and product ID and keeps one CustomSerialPort
 * per port found. On every 100 ms tick it adds ports that appeared and cleans up and reports ports
 * that vanished. After a short grace period it also retries the handshake on ports not yet
 * connected. SerialPortAdded fires only once a port's handshake completes; SerialPortRemoved fires
 * as soon as the port drops out of the query.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;
using System.Management;
using System.Windows.Controls;

namespace Talrizo.RCM.Hardware
{
    public class USBConnector
    {
        public event EventHandler<CustomSerialPort> SerialPortAdded;

        public event EventHandler<string> SerialPortRemoved;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the list and the events
        /// below are handled off the UI thread.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        List<CustomSerialPort> SerialPorts = new List<CustomSerialPort>();

        /// <summary>
        /// Counts the first five ticks, about 500 ms, during which no retries run; it is never
        /// reset afterwards.
        /// </summary>
        private int checkForFailedConnectionsCount = 0;

        /// <summary>
        /// Set by Cleanup; a tick that runs after it leaves the ports and the timer alone.
        /// </summary>
        private bool cleanedUp = false;

        public USBConnector()
        {
            timer.Elapsed += Timer_Elapsed;
            timer.Interval = 100;
            // Scans once right away, before StartTimer is called, so ports already plugged in
            // begin their handshake at construction.
            CheckForNewHardware(GetAvailablePortNames());
            
        }

        public void StartTimer()
        {
            timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The lock keeps Cleanup from changing the port list while a tick works on it.
            lock (SerialPorts)
            {
                if (cleanedUp)
                {
                    return;
                }
                // Stopping first keeps a slow WMI query or port operation from letting ticks
                // overlap; the timer is started again at the end.
                timer.Stop();
                List<string> portNames = GetAvailablePortNames();
                CheckForNewHardware(portNames);
                CheckForHardwareDC(portNames);
                CheckForFailedConnections();
                if (!timer.Enabled)
                {
                    timer.Start();
                }
            }
        }

        private void CheckForHardwareDC(List<string> portNames)
        {
            // Iterates backwards so RemoveAt does not shift entries still to be visited.
            for (int i = SerialPorts.Count - 1; i >= 0; i--)
            {
                try
                {
                    // A failed WMI query returns the tracked ports, so none of them is treated as
                    // removed.
                    if (!portNames.Contains(SerialPorts[i].GetPortName()))
                    {
                        SerialPortRemoved?.Invoke(this, SerialPorts[i].GetPortName());
                        SerialPorts[i].Cleanup();
                        SerialPorts.RemoveAt(i);
                    }
                } 
                catch (Exception)
                {
                }
            }
        }

        private void CheckForFailedConnections()
        {
            if (checkForFailedConnectionsCount >= 5)
            {
                // From the sixth tick on, every unconnected port gets a new connection attempt on
                // each tick.
                for (int i = SerialPorts.Count - 1; i >= 0; i--)
                {
                    if (!SerialPorts[i].connected)
                    {
                        SerialPorts[i].TryToCreateConnection();
                    }
                }
            }
            else
            {
                checkForFailedConnectionsCount++;
            }
            
        }

        private void CheckForNewHardware(List<string> portNames)
        {
            foreach (string portName in portNames)
            {
                if (string.IsNullOrEmpty(portName))
                {
                    continue;
                }
                if (!SerialPorts.Exists(x => x.GetPortName() == portName))
                {
                    CustomSerialPort port = new CustomSerialPort(portName);
                    port.Connected += SerialPort_Connected;
                    SerialPorts.Add(port);
                    port.TryToCreateConnection();
                }

            }
        }

        private void SerialPort_Connected(CustomSerialPort serialPort)
        {
            // Unsubscribing before forwarding means each port raises SerialPortAdded at most once;
            // this runs on the serial port's event thread.
            serialPort.Connected -= SerialPort_Connected;
            SerialPortAdded?.Invoke(this, serialPort);
        }

        /// <summary>
        /// Retrieves the name of every available serial port of the device.
        /// </summary>
        /// <returns>The list of port names.</returns>
        private List<string> GetAvailablePortNames()
        {
            List<string> list = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT DeviceID FROM Win32_SerialPort WHERE PNPDeviceID LIKE \"%VID_1FC9&PID_0094%\""))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        list.Add(queryObj["DeviceID"].ToString());
                    }
                }
            } 
            catch (ManagementException)
            {
                // other processes, and wmi providers can occasionally throw,
                // even when trying to finish (device removed etc); the tracked ports are kept
                list = SerialPorts.ConvertAll(x => x.GetPortName());
            }
            
            return list;
            
        }

        public void Cleanup()
        {
            lock (SerialPorts)
            {
                cleanedUp = true;
                timer.Stop();
                foreach (CustomSerialPort s in SerialPorts)
                {
                    s.Dispose();
                }
                SerialPorts.Clear();
            }
        }

    }
}
