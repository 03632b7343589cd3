/*
 * Test stand-in for a residual current monitor device, not part of the program. It opens a
 * pseudo-terminal whose slave path (PortName) the program opens as its serial port, and answers
 * each request frame from its own state: name, serial number, firmware version, settings, supply
 * voltage, temperature and a simulated residual current, a sine of settable amplitude and
 * frequency on a settable direct current. Saves change that state; save 40 runs a self-test; 54
 * streams the current as raw samples until 55. The self-test's outcome follows the requests, not
 * their timing: its current flows for 500 ms and until a 62 has reported the relay, and the relay it
 * trips answers every 62 asked after a 60 that reported the current. Replies go out whole or, where
 * a test asks, each split over two writes or two joined in one. Opening the slave as a port needs
 * modemlines.so preloaded (see the README).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RcmDevice
{
    public class RcmDeviceStandIn : IDisposable
    {
        public const double SamplesPerSecond = 84242;
        private static readonly double[] RatedLimitsMilliampere = { 30, 100, 300, 500, 1000 };
        private static readonly double[] FrequencyRangesHertz = { 100, 2000, 20000, 100000 };
        private static readonly double[] IntegrationTimesSeconds = { 0.1, 0.4, 1 };

        private readonly int master;
        private readonly int slave;
        private readonly Thread reader;
        private readonly object writeLock = new object();
        private volatile bool disposed;
        private volatile bool streaming;
        private DateTime testCurrentUntil = DateTime.MinValue;
        /// <summary>From save 40 until a 62 is answered.</summary>
        private bool relayUnreported;
        /// <summary>60s answered with 1 whose 62 has not been answered yet.</summary>
        private int relayAsks;
        private byte[] heldReply = new byte[0];

        public string Name { get; set; } = "";
        public long SerialNumber { get; set; }
        public double FirmwareVersion { get; set; }
        public int RatedRcLimitIndex { get; set; }
        public int FrequencyRangeIndex { get; set; }
        public int IntegrationTimeIndex { get; set; }
        public int FftMeasurementIndex { get; set; }
        public double SupplyVoltage { get; set; }
        public double Temperature { get; set; }
        /// <summary>Peak value of the simulated residual current in mA.</summary>
        public double Amplitude { get; set; }
        public double Frequency { get; set; } = 50;
        /// <summary>Direct current under the sine, in mA.</summary>
        public double DirectCurrent { get; set; }
        public int UserError { get; set; }
        public bool InternalError { get; set; }
        /// <summary>A faulty relay never trips, not even in the self-test.</summary>
        public bool FaultyRelay { get; set; }
        /// <summary>Each reply goes out in two writes, 100 ms apart, split in its middle.</summary>
        public bool SplitReplies { get; set; }
        /// <summary>Each reply is held back until the next one, and the two go out in one write.</summary>
        public bool JoinReplies { get; set; }

        public string PortName { get; }

        /// <summary>When the stand-in last wrote to the port.</summary>
        public DateTime LastSent { get; private set; }

        public RcmDeviceStandIn()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new InvalidOperationException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(master));
            // Holding the slave open keeps reads on the master from failing while no port is open.
            slave = open(PortName, O_RDWR | O_NOCTTY);
            reader = new Thread(ReadFrames) { IsBackground = true };
            reader.Start();
        }

        private bool TestCurrentFlows => DateTime.Now < testCurrentUntil || relayUnreported;

        private double RatedLimit => RatedLimitsMilliampere[RatedRcLimitIndex];

        /// <summary>The self-test current lies 50 % above the rated limit.</summary>
        private double TestCurrent => TestCurrentFlows ? 1.5 * RatedLimit : 0;

        private double SineRms => Amplitude / Math.Sqrt(2);

        private double Rms => Math.Sqrt(DirectCurrent * DirectCurrent + SineRms * SineRms + TestCurrent * TestCurrent);

        /// <summary>
        /// The relay filter passes the direct current, the sine only inside the selected frequency
        /// range, and averages over the integration time, so it still holds the test current that
        /// long after it ends.
        /// </summary>
        private double RelayRms
        {
            get
            {
                double sine = Frequency <= FrequencyRangesHertz[FrequencyRangeIndex] ? SineRms : 0;
                bool held = DateTime.Now < testCurrentUntil.AddSeconds(IntegrationTimesSeconds[IntegrationTimeIndex]);
                double test = held ? 1.5 * RatedLimit : 0;
                return Math.Sqrt(DirectCurrent * DirectCurrent + sine * sine + test * test);
            }
        }

        private bool RelayTriggered => !FaultyRelay && RelayRms > RatedLimit;

        private void ReadFrames()
        {
            var buffer = new List<byte>();
            var chunk = new byte[4096];
            var pollFd = new PollFd { fd = master, events = POLLIN };
            while (!disposed)
            {
                if (poll(ref pollFd, 1, 50) <= 0 || (pollFd.revents & POLLIN) == 0)
                {
                    continue;
                }
                int count = (int)read(master, chunk, chunk.Length);
                for (int i = 0; i < count; i++)
                {
                    buffer.Add(chunk[i]);
                }
                while (buffer.Count >= 3)
                {
                    if (buffer[0] != 'U' || buffer[1] != 'X' || buffer[2] < 11)
                    {
                        buffer.RemoveAt(0);
                        continue;
                    }
                    int length = buffer[2];
                    if (buffer.Count < length)
                    {
                        break;
                    }
                    Answer(buffer.GetRange(0, length).ToArray());
                    buffer.RemoveRange(0, length);
                }
            }
        }

        private void Answer(byte[] frame)
        {
            int id = frame[3];
            bool save = frame[4] == 1;
            int index = frame[8];
            switch (id)
            {
                case 1 when save:
                    RatedRcLimitIndex = index;
                    Send(Frame(id, index));
                    break;
                case 3 when save:
                    FrequencyRangeIndex = index;
                    Send(Frame(id, index));
                    break;
                case 5 when save:
                    IntegrationTimeIndex = index;
                    Send(Frame(id, index));
                    break;
                case 13:
                    if (save)
                    {
                        FftMeasurementIndex = index;
                    }
                    Send(Frame(id, FftMeasurementIndex));
                    break;
                case 40 when save:
                    testCurrentUntil = DateTime.Now.AddMilliseconds(500);
                    relayUnreported = true;
                    relayAsks = 0;
                    Send(Frame(id, 0));
                    break;
                case 54:
                    streaming = true;
                    new Thread(Stream) { IsBackground = true }.Start();
                    break;
                case 55:
                    streaming = false;
                    break;
                case 60:
                    bool flows = TestCurrentFlows;
                    relayAsks += flows ? 1 : 0;
                    Send(Frame(id, flows ? 1 : 0));
                    break;
                case 57 when save:
                    Send(Frame(id, 0));
                    break;
                case 61:
                    Send(Frame(id, (int)Math.Round(FirmwareVersion * 100)));
                    break;
                case 62:
                    bool tripped = RelayTriggered || (!FaultyRelay && relayAsks > 0);
                    relayUnreported = false;
                    relayAsks = Math.Max(0, relayAsks - 1);
                    Send(Frame(id, tripped ? 1 : 0));
                    break;
                case 63:
                    Send(Frame(id, (int)(SerialNumber & 0xFFFFFFFF)));
                    break;
                case 64:
                    Send(Frame(id, (int)(SerialNumber >> 32)));
                    break;
                case 150:
                    if (save)
                    {
                        Name = Encoding.Latin1.GetString(frame, 5, 52).Split('\0')[0];
                    }
                    Send(NameFrame());
                    break;
                case 200:
                    Send(StatusFrame());
                    break;
            }
        }

        /// <summary>A reply of the given length: "UX", the length, the id, "EN" at the end.</summary>
        private static byte[] Reply(int length, int id)
        {
            var frame = new byte[length];
            frame[0] = (byte)'U';
            frame[1] = (byte)'X';
            frame[2] = (byte)length;
            frame[3] = (byte)id;
            frame[length - 2] = (byte)'E';
            frame[length - 1] = (byte)'N';
            return frame;
        }

        /// <summary>11 bytes, the value big-endian in bytes 5 to 8.</summary>
        private static byte[] Frame(int id, int value)
        {
            var frame = Reply(11, id);
            frame[5] = (byte)(value >> 24);
            frame[6] = (byte)(value >> 16);
            frame[7] = (byte)(value >> 8);
            frame[8] = (byte)value;
            return frame;
        }

        /// <summary>59 bytes: the name, "EN" after it where that fits in the 52 name bytes, NULs.</summary>
        private byte[] NameFrame()
        {
            var frame = Reply(59, 150);
            string name = Name.Length <= 50 ? Name + "EN" : Name.Substring(0, Math.Min(Name.Length, 52));
            Encoding.Latin1.GetBytes(name).CopyTo(frame, 5);
            return frame;
        }

        /// <summary>21 bytes, laid out as the status reader takes them.</summary>
        private byte[] StatusFrame()
        {
            var frame = Reply(21, 200);
            frame[5] = (byte)RatedRcLimitIndex;
            frame[6] = (byte)FrequencyRangeIndex;
            frame[7] = (byte)IntegrationTimeIndex;
            PutTenths(frame, 8, SupplyVoltage);
            PutTenths(frame, 10, Temperature);
            PutTenths(frame, 12, Rms);
            PutTenths(frame, 14, RelayRms);
            frame[16] = (byte)(RelayTriggered ? 1 : 0);
            frame[17] = (byte)UserError;
            frame[18] = (byte)(InternalError ? 1 : 0);
            return frame;
        }

        private static void PutTenths(byte[] frame, int at, double value)
        {
            int tenths = (int)Math.Round(value * 10);
            frame[at] = (byte)(tenths >> 8);
            frame[at + 1] = (byte)tenths;
        }

        /// <summary>
        /// Sends the sine as little-endian 16-bit samples of twice the current in mA, at
        /// SamplesPerSecond by the clock, until a 55 request ends the stream.
        /// </summary>
        private void Stream()
        {
            var clock = Stopwatch.StartNew();
            long sent = 0;
            while (streaming && !disposed)
            {
                long due = (long)(clock.Elapsed.TotalSeconds * SamplesPerSecond);
                var bytes = new byte[(due - sent) * 2];
                for (int i = 0; sent < due; i += 2, sent++)
                {
                    short sample = (short)Math.Round(2 * (DirectCurrent + Amplitude * Math.Sin(2 * Math.PI * Frequency * sent / SamplesPerSecond)));
                    bytes[i] = (byte)sample;
                    bytes[i + 1] = (byte)(sample >> 8);
                }
                Send(bytes, true);
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Writes without blocking: while the port takes nothing it waits in steps of 50 ms, and
        /// gives stream samples up once the stream has ended. A reply is held back, joined to the
        /// one held before it or split, as JoinReplies and SplitReplies ask.
        /// </summary>
        private void Send(byte[] bytes, bool stream = false)
        {
            lock (writeLock)
            {
                if (!stream)
                {
                    bool hold = JoinReplies && heldReply.Length == 0;
                    bytes = heldReply.Concat(bytes).ToArray();
                    heldReply = hold ? bytes : new byte[0];
                    if (hold)
                    {
                        return;
                    }
                }
                int split = SplitReplies && !stream ? bytes.Length / 2 : bytes.Length;
                var pollFd = new PollFd { fd = master, events = POLLOUT };
                for (int at = 0; at < bytes.Length && !disposed && (streaming || !stream);)
                {
                    if (at == split)
                    {
                        Thread.Sleep(100);
                    }
                    var rest = new byte[(at < split ? split : bytes.Length) - at];
                    Array.Copy(bytes, at, rest, 0, rest.Length);
                    int written = (int)write(master, rest, rest.Length);
                    if (written > 0)
                    {
                        at += written;
                    }
                    else
                    {
                        poll(ref pollFd, 1, 50);
                    }
                }
                LastSent = DateTime.Now;
            }
        }

        public void Dispose()
        {
            disposed = true;
            streaming = false;
            reader.Join();
            lock (writeLock)
            {
                close(slave);
                close(master);
            }
        }

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int O_NONBLOCK = 0x800;
        private const short POLLIN = 1;
        private const short POLLOUT = 4;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc")]
        private static extern int poll(ref PollFd fds, uint count, int timeout);

        [DllImport("libc")]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern nint write(int fd, byte[] buffer, nint count);
    }
}
