// Stand-in for the instrument, not the instrument itself: it serves the serial protocol that
// SpiderClass speaks on a pseudo-terminal, so the library can run where no instrument is attached.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace SpiderDevice
{
    public class SpiderDevice : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, byte[] name, IntPtr termp, IntPtr winp);
        [DllImport("libc", SetLastError = true)]
        static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")]
        static extern int close(int fd);

        const int OscRate = 24000000, Samples = 256;
        readonly int master, slave;
        readonly Thread thread;
        volatile bool stopping;
        long nextPacket;

        public string PortName { get; }
        public int Frames { get; private set; }
        public int Counter { get; private set; }
        public int Decimation { get; private set; } = 48000;
        public byte GainSi { get; private set; }
        public byte GainInGaAs { get; private set; }
        public byte Directions { get; private set; }
        public byte Levels { get; private set; }
        public byte AdcFilter { get; private set; }
        public byte AdcPowerMode { get; private set; }
        public int TriggerOutMode { get; private set; }
        public byte TriggerOpcode { get; private set; }
        public int TriggerData { get; private set; }
        public bool Continuous { get; private set; }

        public SpiderDevice()
        {
            var name = new byte[256];
            if (openpty(out master, out slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new InvalidOperationException("openpty failed: " + Marshal.GetLastWin32Error());
            PortName = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        void Serve()
        {
            var fds = new[] { new PollFd { fd = master, events = 1 } };
            byte[] frame = new byte[4], buf = new byte[4];
            int got = 0;
            while (!stopping)
            {
                int timeout = 50;
                if (Continuous)
                {
                    long wait = (nextPacket - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
                    if (wait <= 0)
                    {
                        SendPacket();
                        nextPacket += Stopwatch.Frequency * Samples * (long)Decimation / OscRate;
                        continue;
                    }
                    timeout = (int)Math.Min(wait, timeout);
                }
                if (poll(fds, 1, timeout) <= 0)
                    continue;
                int n = (int)read(master, buf, (IntPtr)(4 - got));
                if (n <= 0)
                    continue;
                Array.Copy(buf, 0, frame, got, n);
                got += n;
                if (got == 4)
                {
                    got = 0;
                    Apply(frame[0], frame[1] << 16 | frame[2] << 8 | frame[3]);
                    Frames++;
                }
            }
        }

        void Apply(byte opcode, int data)
        {
            byte pin = (byte)(1 << (data >> 8 & 0x03));
            switch (opcode)
            {
                case 0x10: Decimation = data; break;
                case 0x11: GainSi = (byte)(data & 0x07); break;
                case 0x12: GainInGaAs = (byte)(data & 0x07); break;
                case 0x30: GainSi = (byte)Math.Min(GainSi + 1, 7); break;
                case 0x31: GainInGaAs = (byte)Math.Min(GainInGaAs + 1, 7); break;
                case 0x33: GainSi = (byte)Math.Max(GainSi - 1, 0); break;
                case 0x34: GainInGaAs = (byte)Math.Max(GainInGaAs - 1, 0); break;
                case 0x15: Directions = (byte)((data & 1) != 0 ? Directions | pin : Directions & ~pin); break;
                case 0x16: Levels = (byte)((data & 1) != 0 ? Levels | pin : Levels & ~pin); break;
                case 0x18: AdcFilter = (byte)data; break;
                case 0x19: AdcPowerMode = (byte)data; break;
                case 0x40: TriggerOutMode = data; break;
                case 0x20: SendPacket(); return;
                case 0x21:
                    Continuous = true;
                    nextPacket = Stopwatch.GetTimestamp();
                    return;
                case 0x22: Continuous = false; break;
                default:
                    if (opcode >= 0x80)
                    {
                        TriggerOpcode = opcode;
                        TriggerData = data;
                    }
                    break;
            }
            Send(Header(0));
        }

        byte[] Header(int ready)
        {
            return new byte[] { 0xF1, 0xF1, (byte)(ready | Directions << 4 | Levels), (byte)(GainInGaAs << 4 | GainSi) };
        }

        // One header with the packet-ready bit, then 256 samples of 3 bytes Si and 3 bytes InGaAs,
        // 24-bit two's complement, most significant byte first: Si counts up and InGaAs down.
        void SendPacket()
        {
            var packet = new byte[4 + Samples * 6];
            Header(0x80).CopyTo(packet, 0);
            for (int i = 0; i < Samples; i++)
            {
                Counter++;
                for (int b = 0; b < 3; b++)
                {
                    packet[4 + 6 * i + b] = (byte)(Counter >> (16 - 8 * b));
                    packet[7 + 6 * i + b] = (byte)(-Counter >> (16 - 8 * b));
                }
            }
            Send(packet);
        }

        // A header that flags a packet, then nothing: an instrument that stops mid-packet.
        public void BreakOffPacket()
        {
            Send(Header(0x80));
        }

        void Send(byte[] data)
        {
            for (int done = 0; done < data.Length && !stopping;)
            {
                var rest = new byte[data.Length - done];
                Array.Copy(data, done, rest, 0, rest.Length);
                int n = (int)write(master, rest, (IntPtr)rest.Length);
                if (n > 0)
                    done += n;
            }
        }

        public void Dispose()
        {
            // Closing the slave first hangs up the master, which frees a write that no reader drains.
            stopping = true;
            close(slave);
            thread.Join();
            close(master);
        }

        static void Main()
        {
            using (var device = new SpiderDevice())
            {
                Console.WriteLine(device.PortName);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
