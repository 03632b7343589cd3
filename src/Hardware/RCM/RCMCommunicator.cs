/*
 * Talks to one device over the port that a finished handshake left open. Commands go out as
 * 11-byte frames: two header bytes, the length, a package id at index 3, then either a save flag
 * with a big-endian value in bytes 5 to 8 or a fixed request pattern. SerialPort_DataReceived
 * dispatches replies by package id into events or messenger messages, and a 2 s timer polls the
 * status package. The self-test and the waveform capture are timer-driven sequences. During a
 * capture the frame handler is swapped for a raw reader, and fftEnabled blocks all other sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.IO.Ports;
using Talrizo.RCM.Models;
using Talrizo.RCM.Messages;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Timer = System.Timers.Timer;

namespace Talrizo.RCM.Hardware.RCM
{
    public class RCMCommunicator : ObservableRecipient
    {



        private CustomSerialPort serialPort;

        // Class for handling the serial port RS232 communication of the RCM. 
        // This class should be used for communicating eg. start test, fft measurements, reading supply voltage etc.


        #region EventHandler
        public event EventHandler<bool> Available;
        public event EventHandler<double> SupplyVoltage;
        public event EventHandler<List<int>> FFtData;
        public event EventHandler<bool> Loading;
        public event EventHandler<bool> Test;
        public event EventHandler<string> CustomName;
        public event EventHandler<double> FirmwareVersion;
        public event EventHandler<string> FftMeasurementSelection;

        #endregion

        #region StatusPackage
        private readonly Timer requestStatusPackageTimer;
        #endregion

        #region Fft
        private Timer fftTimer;
        /// <summary>
        /// Receives the raw capture stream; its 12,000,000 bytes bound how much one capture can
        /// hold.
        /// </summary>
        public byte[] fftDataByteArray = new byte[12000000];

        #endregion

        private Timer testTimer;

        /// <summary>
        /// True from StartFFT until the end of StopFFT; while it is set, SavePackage sends nothing
        /// and RequestPackage only sends ids 54 and 55.
        /// </summary>
        private bool fftEnabled = false;
        /// <summary>
        /// Reset by StartTest and set from the package 62 reply; its value when the test ends is
        /// what the Test event reports.
        /// </summary>
        private bool relayTriggered = false;

        private int fftBytesRead = 0;

        /// <summary>
        /// Bytes received for the frame handler that no frame has taken yet; events that overlap
        /// take turns on it.
        /// </summary>
        private readonly Queue<int> receivedBytes = new Queue<int>();

        public RCMCommunicator(CustomSerialPort serialPort)
        {
            this.serialPort = serialPort;
            Available?.Invoke(this, false);
            // Attaches to the same SerialPort the handshake used; the handshake's own handler has
            // already detached itself by the time Connected was raised.
            this.serialPort.serialPort.DataReceived += SerialPort_DataReceived;
            requestStatusPackageTimer = new Timer
            {
                Interval = 2000
            };
            requestStatusPackageTimer.Elapsed += RequestStatusPackageTimer_Elapsed;
            fftTimer = new Timer
            {
                Interval = 13000
            };
            fftTimer.Elapsed += StopFFT;
            testTimer = new Timer
            {
                Interval = 100
            };
            testTimer.Elapsed += TestTimer_Elapsed;
        }

        private void TestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            RequestPackage(60);
        }

        public void GetFirmwareVersion()
        {
            RequestPackage(61);
        }

        /// <summary>
        /// Seconds are multiplied by 1000 for the timer interval, so 5 gives 5000 ms;
        /// System.Timers.Timer refuses 0 or less with an ArgumentException.
        /// </summary>
        public void ChangeStatusPackageTimer(int seconds)
        {

            requestStatusPackageTimer.Interval = seconds * 1000;

        }

        public long GetSerialNumber()
        {
            return serialPort.GetSerialNumber();
        }

        public string GetStartName() 
        { 
            return serialPort.GetStartName();
        }

        public void StartTimers()
        {
            requestStatusPackageTimer.Start();
        }

        private void RequestStatusPackageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            RequestPackage(200);
        }

        /// <summary>
        /// Self-test sequence: save package 40 starts the test, then testTimer requests package 60
        /// every 100 ms. A non-zero reply triggers a package 62 request for the relay state. A zero
        /// reply stops the timer and raises Loading false and then Test with the relay state.
        /// </summary>
        public void StartTest()
        {
            Loading?.Invoke(this, true);
            relayTriggered = false;
            SavePackage(40);
            testTimer.Start();
        }

        public void RequestSupplyVoltage()
        {

            RequestPackage(20);
        }

        /// <summary>
        /// The frame handler is swapped out before 54 is sent, so the stream that follows is read
        /// as raw bytes rather than parsed. The input buffer is cleared after a 100 ms pause, so
        /// replies already in flight are dropped instead of counted as capture data.
        /// </summary>
        public void StartFFT(int timeInSeconds)
        {
            fftEnabled = true;
            Loading?.Invoke(this, true);
            serialPort.serialPort.DataReceived -= SerialPort_DataReceived;
            serialPort.serialPort.DiscardOutBuffer();
            Thread.Sleep(100);
            serialPort.serialPort.DiscardInBuffer();
            serialPort.serialPort.DataReceived += SerialPort_CaptureDataReceived;
            fftBytesRead = 0;
            // Capture length in seconds; when the timer fires, StopFFT ends the capture.
            fftTimer.Interval = timeInSeconds * 1000;
            RequestPackage(54);
            fftTimer.Start();

        }

        /// <summary>
        /// Appends whatever is buffered at offset fftBytesRead, so bytes accumulate across events
        /// in arrival order; the lock keeps StopFFT and overlapping events from reading at the same
        /// offset.
        /// </summary>
        private void SerialPort_CaptureDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (fftDataByteArray)
            {
                int count = serialPort.serialPort.BytesToRead;
                count = serialPort.serialPort.Read(fftDataByteArray, fftBytesRead, count);
                fftBytesRead += count;
            }
        }

        public void StopFFT(object sender, ElapsedEventArgs e)
        {
            fftTimer.Stop();
            // fftEnabled is still true at this point, which is why RequestPackage lets id 55
            // through.
            RequestPackage(55);
            serialPort.serialPort.DataReceived -= SerialPort_CaptureDataReceived;
            try
            {
                lock (fftDataByteArray)
                {
                    int count = serialPort.serialPort.BytesToRead;
                    count = serialPort.serialPort.Read(fftDataByteArray, fftBytesRead, count);
                    fftBytesRead += count;
                }
            }
            catch (Exception)
            {

            }

            List<int> list = new List<int>();

            // Pairs bytes little-endian and halves the signed value: low 0xFE and high 0xFF give
            // 65534 / 2 = 32767, minus 32768 = -1; low 0x00 and high 0x01 give 256 / 2 = 128.
            for (int i = 0; i < fftBytesRead; i += 2)
            {
                if (fftBytesRead > i + 1)
                {
                    if (fftDataByteArray[i + 1] > 127)
                    {
                        list.Add(Convert.ToInt16((fftDataByteArray[i + 1] * 256 + fftDataByteArray[i]) / 2) - 32768);
                    }
                    else
                    {
                        list.Add(Convert.ToInt16((fftDataByteArray[i + 1] * 256 + fftDataByteArray[i]) / 2));
                    }

                }
            }

            FFtData?.Invoke(this, list);
            // Clears leftover bytes before the frame handler returns, so tail data from the
            // capture, and the part of a reply that the capture cut off, are not parsed as replies.
            serialPort.serialPort.DiscardInBuffer();
            receivedBytes.Clear();
            serialPort.serialPort.DataReceived += SerialPort_DataReceived;
            fftEnabled = false;
            Loading?.Invoke(this, false);
        }

        public void SetSerialNumber()
        {
            // BitConverter.GetBytes returns the least significant byte first on little-endian
            // machines. Passing number[0] as val1 puts it in frame byte 8, so the value lands in
            // the big-endian order DataTolong reads.
            byte[] number = NumberToData(3878140939);


            // The pauses between the four saves make this call block for 1.4 s in total.
            SavePackage(52, 0x01, 0x00, 0x00, 0x00);
            Thread.Sleep(1000);
            SavePackage(63, 0x04, 0x00, 0x00, 0x00);
            Thread.Sleep(200);
            SavePackage(64, number[0], number[1], number[2], number[3]);
            Thread.Sleep(200);
            SavePackage(57);
        }

        public void GetCustomName()
        {
            RequestPackage(150);
        }

        /// <summary>
        /// The name is copied into 59 chars, with unused ones left as NUL. Only the first 52 are
        /// sent, each truncated to its low byte. A name longer than 59 chars makes CopyTo throw.
        /// </summary>
        public void SetCustomName(string name)
        {
            char[] c = new char[59];
            name.ToCharArray().CopyTo(c, 0);

            byte[] data = new byte[59];

            data[0] = 0x55;
            data[1] = 0x58;
            // Length byte: this frame is 59 bytes long, where the other commands use 11.
            data[2] = 0x3B;
            data[3] = 150;
            data[4] = 0x01;

            for (int i = 0; i < 52; i++)
            {
                data[5+i] = (byte)c[i];
            }


            data[57] = 0x45;
            data[58] = 0x4E;
            serialPort.SendData(data, 0, data.Length);
        }

        public void SaveFrequencyRangeSelection(string frequency)
        {
            int index = RCMCommunicatorConverter.FrequencyRangeValueToIndex(frequency);
            SavePackage(3, (byte)index);
        }

        public void SaveFftMeasurementSelection(string selection)

        {
            int index = RCMCommunicatorConverter.FftMeasurementValueToIndex(selection);
            SavePackage(13, (byte)index);
        }

        public void GetFftMeasurementSelection()
        {
            RequestPackage(13);
        }

        public void SaveRatedRcLimitSelection(string rcLimit)
        {
            int index = RCMCommunicatorConverter.RatedRcLimitValueToIndex(rcLimit);
            SavePackage(1, (byte)index);
        }

        public void SaveIntegrationTimeSelection(string integrationTime)
        {
            int index = RCMCommunicatorConverter.IntegrationTimeValueToIndex(integrationTime);
            SavePackage(5, (byte)index);
        }

        /// <summary>
        /// val1 is the least significant byte and goes to index 8, while val4 goes to index 5; for
        /// example, SavePackage(3, 2) sends 0, 0, 0, 2 in bytes 5 to 8.
        /// </summary>
        private void SavePackage(int packageId, byte val1 = 0x00, byte val2 = 0x00, byte val3 = 0x00, byte val4 = 0x00)
        {
            if (fftEnabled)
            {
                return;
            }
            byte[] data = { 0x55, 0x58, 0x0B, (byte)packageId, 0x01, val4, val3, val2, val1, 0x00, 0x00 };
            serialPort.SendData(data, 0, data.Length);
        }

        private void RequestPackage(int packageId)
        {
            if (fftEnabled)
            {
                // Only the capture start and stop requests may go out while a capture runs.
                if (packageId != 55 && packageId != 54)
                {
                    return;
                }
            }
            byte[] data = { 0x55, 0x58, 0x0B, (byte)packageId, 0x00, 0x00, 0x00, 0x00, 0x01, 0x45, 0x4E };
            serialPort.SendData(data, 0, data.Length);
        }

        /// <summary>
        /// Byte 2 of a frame is its length: bytes wait in receivedBytes until their frame is whole,
        /// and frames that arrived together are handled one after another. Bytes that do not start
        /// with the "UX" header are dropped, all that is queued at once, and an unknown package id
        /// throws on the serial event thread.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int[] barray;
            lock (receivedBytes)
            {
                while (serialPort.serialPort.IsOpen && serialPort.serialPort.BytesToRead > 0)
                {
                    receivedBytes.Enqueue((byte)serialPort.serialPort.ReadByte());
                }
                if (receivedBytes.Count < 11)
                {
                    return;
                }
                int length = receivedBytes.ElementAt(0) == 'U' && receivedBytes.ElementAt(1) == 'X' ? Math.Max(11, receivedBytes.ElementAt(2)) : receivedBytes.Count;
                if (receivedBytes.Count < length)
                {
                    return;
                }
                barray = Enumerable.Range(0, length).Select(i => receivedBytes.Dequeue()).ToArray();
            }

            if (barray.Length < 11)
            {
                return;
            }

            if (((char)barray[0] + "" + (char)barray[1]) != "UX")
            {
                return;
            }

            var packageId = barray[3];
            int[] data = new int[4];
            Array.Copy(barray, 5, data, 0, 4);
            switch (packageId)
            {
                // Ids with an empty body are accepted replies that need no action; listing them
                // keeps them out of the throwing default.
                case 1:
                    {
                        break;
                    }
                case 3:
                    {
                        HandleFrequencyRangeSelection(data);
                        break;
                    }
                case 5:
                    {
                        break;
                    }
                case 13:
                    {
                        HandleFftMeasurementSelection(data);
                        break;
                    }
                case 20:
                    {
                        HandleSupplyVoltage(data);
                        break;
                    }
                case 40:
                    {
                        break;
                    }
                case 52:
                    {
                        break;
                    }
                case 54:
                case 55:
                case 57:
                    {
                        break;
                    }
                case 60:
                    {
                        HandleTestCurrentActive(data);
                        break;
                    }
                case 61:
                    {
                        HandleFirmwareVersion(data);
                        break;
                    }
                case 62:
                    {
                        HandleRelayTriggered(data);
                        break;
                    }
                case 63:
                    {
                        break;
                    }
                case 64:
                    {
                        break;
                    }
                case 65:
                    {
                        HandleDutName(barray);
                        break;
                    }
                case 150:
                    {
                        HandleName(barray);
                        break;
                    }
                case 200:
                    {
                        HandleStatusPackage(barray);
                        break;
                    }
                default:
                    {
                        throw new NotImplementedException("Message handler not implemented");
                    }
            }
            // Takes the next frame, if one came with this one.
            SerialPort_DataReceived(sender, e);
        }

        private void HandleDutName(int[] data)
        {
            
        }

        private void HandleName(int[] barray)
        {
            string name = "";
            for (int i = 0; i < Math.Min(52, barray.Length - 5); i++)
            {
                name += (char)barray[5 + i];
            }
            // Cuts the 52 name bytes, or as many as a shorter frame holds, at the last "EN" in them
            // and turns NULs into spaces. With no marker it trims the padding instead, so a name
            // followed only by NULs comes back without them.
            int end = name.LastIndexOf("EN");
            if (end >= 0)
            {
                name = name.Remove(end).Replace('\0', ' ');
            } 
            else
            {
                name = name.Replace('\0', ' ').Trim();
            }
            CustomName?.Invoke(this, name);
        }

        private void HandleStatusPackage(int[] data)
        {
            // Indexes are positions in the whole frame, so this reads bytes up to 18. Each
            // two-byte measurement is big-endian tenths; for example, bytes 0x00 and 0x78 give 120
            // / 10 = 12.0.
            StatusPackage statusPackage = new StatusPackage
            {
                RatedRcLimitSelection = RCMCommunicatorConverter.RatedRcLimitIndexToValue(data[5]),
                FrequencyRangeSelection = RCMCommunicatorConverter.FrequencyRangeIndexToValue(data[6]),
                IntegrationTimeSelection = RCMCommunicatorConverter.IntegrationTimeIndexToValue(data[7]),
                SupplyVoltage = (data[8] * 256 + data[9]) / 10.0,
                Temperature = (data[10] * 256 + data[11]) / 10.0,
                RmsValue = (data[12] * 256 + data[13]) / 10.0,
                RmsRelayValue = (data[14] * 256 + data[15]) / 10.0,
                RmsRelayTriggered = RCMCommunicatorConverter.RelayRmsFilterValue(data[16]),
                UserError = (UserErrorEnum)data[17],
                InternalError = Convert.ToBoolean(data[18]),
            };
            // The port name is the messenger token, so only recipients registered for this port
            // receive the package.
            Messenger.Send(new StatusPackageMessage(statusPackage), serialPort.GetPortName());
            // Every status package is followed by a name request, so the custom name is refreshed
            // at the status polling rate.
            RequestPackage(150);
        }

        private void HandleRelayTriggered(int[] data)
        {
            relayTriggered = RCMCommunicatorConverter.RelayRmsFilterValue(data[3]);
            
        }

        private void HandleTestCurrentActive(int[] data)
        {
            if (data[3] == 0)
            {
                testTimer.Stop();
                Loading?.Invoke(this, false);
                Test?.Invoke(this, relayTriggered);
            }
            else
            {
                RequestPackage(62);
            }

        }

        private void HandleFirmwareVersion(int[] data)
        {
            // Example: value bytes 0, 0, 1, 44 give 256 + 44 = 300, reported as 3.00.
            double version = DataTolong(data);
            version = version / 100.00;
            FirmwareVersion?.Invoke(this, version);
        }

        private void HandleSupplyVoltage(int[] data)
        {
            double voltage = DataToNumber(data);
            // Example: a value of 12000 gives 12.0; the result is both raised as an event and sent
            // on the messenger with an empty token.
            voltage = voltage / 1000.00;

            SupplyVoltage?.Invoke(this, voltage);
            Messenger.Send(new SupplyVoltageMessage(voltage), "");
        }

        private void HandleFrequencyRangeSelection(int[] data)
        {
            RCMCommunicatorConverter.FrequencyRangeIndexToValue(data[3]);
        }

        private void HandleFftMeasurementSelection(int[] data)
        {
            string value = RCMCommunicatorConverter.FftMeasurementIndexToValue(data[3]);
            FftMeasurementSelection?.Invoke(this, value);
        }

        private int DataToNumber(int[] data)
        {
            int number = 0;

            number += data[0] * 256 * 256 * 256;
            number += data[1] * 256 * 256;
            number += data[2] * 256;

            number += data[3];


            return number;
        }

        private long DataTolong(int[] data)
        {
            long number = 0;
            number += data[0] * 256L * 256L * 256L;
            number += data[1] * 256L * 256L;
            number += data[2] * 256L;
            number += data[3];
            return number;
        }

        private byte[] NumberToData(long number)
        {
            return BitConverter.GetBytes(number);
        }

        public void Dispose()
        {
            // Stops all three timers, so no further polling, test or capture-end callbacks start.
            requestStatusPackageTimer.Stop();
            fftTimer.Stop();
            testTimer.Stop();
        }

    }
}
