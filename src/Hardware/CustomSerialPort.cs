/*
 * Owns one serial port and runs the handshake that identifies a device before other code talks to
 * it. TryToCreateConnection opens the port and sends a package 150 request. The DataReceived
 * handler then answers each reply in turn: a 150 reply with a 63 request and a 63 reply with a 64
 * request, storing the name and both serial number halves along the way. After the 64 reply it
 * sets connected, detaches itself and raises Connected, leaving the open SerialPort for another
 * reader. Send errors are swallowed on every path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Linq;
using System.Windows.Threading;

namespace Talrizo.RCM.Hardware
{
    public class CustomSerialPort : IDisposable
    {
        private string portName;
        /// <summary>
        /// Becomes true only after the 64 reply; USBConnector keeps calling TryToCreateConnection
        /// while it is false.
        /// </summary>
        public bool connected;
        /// <summary>
        /// The lower 32 bits come from the 63 reply and the upper 32 bits from the 64 reply.
        /// </summary>
        private long serialNumber;
        private string startingName;
        public SerialPort serialPort;
        public event Action<CustomSerialPort> Connected;
        /// <summary>
        /// Bytes of a reply still arriving, kept for the next received-data event; events that
        /// overlap take turns on it.
        /// </summary>
        private readonly Queue<int> receivedBytes = new Queue<int>();
        public CustomSerialPort(string portName)
        {
            this.portName = portName;
            connected = false;
        }

        public string GetPortName()
        {
            return portName;
        }

        public string GetStartName()
        {
            return startingName;
        }

        public long GetSerialNumber()
        {
            return serialNumber;
        }

        /// <summary>
        /// Each call closes the port an earlier attempt left open, which would still hold the
        /// device, then builds a fresh SerialPort, replaces the field and opens it at 115200 baud
        /// with 8 data bits, no parity and one stop bit. Any exception while closing, during setup
        /// or the first send is swallowed, so a failed attempt only shows as connected staying
        /// false.
        /// </summary>
        public void TryToCreateConnection()
        {
            try
            {
                serialPort?.Close();
            }
            catch (Exception)
            {

            }
            serialPort = new SerialPort();
            try
            {
                serialPort.BaudRate = 115200;
                serialPort.DataBits = 8;
                serialPort.Handshake = Handshake.None;
                serialPort.Parity = Parity.None;
                serialPort.Encoding = Encoding.Default;
                serialPort.PortName = portName;
                serialPort.StopBits = StopBits.One;
                serialPort.ReadTimeout = 500;
                serialPort.WriteTimeout = 500;
                serialPort.ReadBufferSize = 2000000;

                serialPort.DataReceived += SerialPort_DataReceived;
                serialPort.DtrEnable = true;

                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }

                // Starts the handshake with a request for package 150 (0x96 at index 3); the
                // received-data handler below drives the remaining steps.
                byte[] data = { 0x55, 0x58, 0x0B, 0x96, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00 };
                SendData(data, 0, data.Count());


            }
            catch (Exception)
            {

            }
        }

        public void SendData(string message)
        {
            try
            {

                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                // A longer message throws here and is caught below, so it is dropped without being
                // written.
                if (message.Length > 64)
                {
                    throw new NotImplementedException();
                }
                serialPort.WriteLine(message);
            } 
            catch (Exception)
            {
            }
        }

        public void SendData(byte[] data, int offset, int count)
        {
            try
            {

                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                serialPort.Write(data, offset, count);
            } 
            catch (Exception)
            {
            }
            
        }

        /// <summary>
        /// Byte 2 of a frame is its length, so the bytes wait in receivedBytes until the reply is
        /// whole, and all that is queued then is read as one frame. Frames shorter than 11 bytes or
        /// not starting with "UX" are ignored.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    int[] barray;
                    lock (receivedBytes)
                    {
                        while (serialPort.IsOpen && serialPort.BytesToRead > 0)
                        {
                            receivedBytes.Enqueue((byte)serialPort.ReadByte());
                        }
                        if (receivedBytes.Count < 3 || receivedBytes.Count < receivedBytes.ElementAt(2))
                        {
                            return;
                        }
                        barray = receivedBytes.ToArray();
                        receivedBytes.Clear();
                    }
                    if (barray.Length >= 11 && ((char)barray[0] + "" + (char)barray[1]) == "UX")
                    {


                        int[] data = new int[4];
                        // Bytes 5 to 8 hold the frame's 32-bit value, most significant first.
                        Array.Copy(barray, 5, data, 0, 4);


                        if (barray[3] == 150)
                        {
                            // Takes the 52 name bytes at indexes 5 to 56, or as many of them as a
                            // shorter frame holds, cuts the text at the last "EN" found in them
                            // and turns NUL characters into spaces; without that marker the start
                            // name stays empty.
                            string name = "";
                            for (int i = 0; i < Math.Min(52, barray.Length - 5); i++)
                            {
                                name += ((char)barray[5 + i]);
                            }
                            int end = name.LastIndexOf("EN");
                            if (end >= 0)
                            {
                                startingName = name.Remove(end).Replace('\0', ' ');
                            } else
                            {
                                startingName = "";
                            }
                            
                            byte[] request = { 0x55, 0x58, 0x0B, 0x3F, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00 };
                            SendData(request, 0, request.Count());
                        }
                        else
                        if (barray[3] == 63)
                        {
                            serialNumber = DataTolong(data);
                            byte[] request = { 0x55, 0x58, 0x0B, 0x40, 0x00, 0x00, 0x00, 0x00, 0x01, 0x45, 0x4E };
                            SendData(request, 0, request.Length);
                        }
                        else
                        if (barray[3] == 64)
                        {
                            long serialNumberHigh = DataTolong(data);
                            // Example: a 63 reply of 5 and a 64 reply of 1 give 5 + 1 × 4294967296
                            // = 4294967301.
                            serialNumber += serialNumberHigh * (long)Math.Pow(2, 32);

                            connected = true;
                            // RCMCommunicator attaches its own handler to this same SerialPort, so
                            // detaching here keeps two handlers from splitting its replies between
                            // them.
                            RemoveEventListener();
                            Connected?.Invoke(this);
                        }
                    }
                }


            }
        }

        /// <summary>
        /// Big-endian: {0, 1, 0, 2} gives 65536 + 2 = 65538.
        /// </summary>
        private long DataTolong(int[] data)
        {
            long number = 0;
            number += data[0] * 256L * 256L * 256L;
            number += data[1] * 256L * 256L;
            number += data[2] * 256L;
            number += data[3];
            return number;
        }

        private void RemoveEventListener()
        {
            serialPort.DataReceived -= SerialPort_DataReceived;
        }

        /// <summary>
        /// Each close step has its own try block, so a failure while discarding or closing still
        /// lets the later steps run.
        /// </summary>
        public void Cleanup()
        {
            RemoveEventListener();
            Connected = null;


            try
            {
                serialPort.DiscardInBuffer();
            } 
            catch (Exception)
            {

            }
            try
            {
                serialPort.Close();
            }
            catch (Exception)
            {

            }

            try
            {
                serialPort.Dispose();
            }
            catch (Exception)
            {

            }
           

        }

        public void Dispose()
        {
            Cleanup();
        }
    }
}
