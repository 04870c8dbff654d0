// Stand-in for a trainer console on a COM port, for the tests only: a pseudo-terminal whose slave
// end is linked as COM<n> in the working directory (where .NET's SerialPort on Linux looks for
// "COM<n>"), and a thread that reads each frame (0xFE 0xFF, address, count, count bytes) off the
// master end and answers it from the fields below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace InterfaceTest.Tests
{
    public sealed class TrainerBoard : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        static extern int close(int fd);

        [DllImport("libc")]
        static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        static extern int cfsetspeed(byte[] termios, uint speed);

        [DllImport("libc")]
        static extern int tcsetattr(int fd, int when, byte[] termios);

        readonly int master;
        readonly int slave;
        readonly string link;
        readonly List<byte> received = new List<byte>();

        public byte Model { get; set; }
        public byte SubModel { get; set; }
        public byte[] Version { get; set; } = new byte[3];
        public byte Rails { get; set; }
        public byte Switches { get; set; }

        /// <summary>Every byte the board has read off the line.</summary>
        public byte[] Received
        {
            get { lock (received) return received.ToArray(); }
        }

        public TrainerBoard(int port)
        {
            if (openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed: " + Marshal.GetLastWin32Error());
            makeRaw();

            link = "COM" + port;
            File.Delete(link);
            File.CreateSymbolicLink(link, new FileInfo("/proc/self/fd/" + slave).LinkTarget);

            new Thread(run) { IsBackground = true }.Start();
        }

        const uint B38400 = 15;

        // SerialPort.Open throws on a pseudo-terminal when its settings change nothing, so after
        // each reply the slave goes back to raw mode at 38400 baud, which the next open changes.
        void makeRaw()
        {
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            cfsetspeed(termios, B38400);
            tcsetattr(slave, 0, termios);
        }

        byte readByte()
        {
            byte[] b = new byte[1];
            if ((long)read(master, b, (IntPtr)1) != 1)
                throw new IOException("read failed");
            lock (received) received.Add(b[0]);
            return b[0];
        }

        void run()
        {
            try
            {
                while (true)
                {
                    if (readByte() != 0xfe || readByte() != 0xff)
                        continue;
                    readByte();
                    byte[] payload = new byte[readByte()];
                    for (int i = 0; i < payload.Length; i++)
                        payload[i] = readByte();

                    byte[] reply = answer(payload);
                    if (reply != null)
                        write(master, reply, (IntPtr)reply.Length);
                    makeRaw();
                }
            }
            catch (IOException) { }
        }

        byte[] answer(byte[] payload)
        {
            switch ((char)payload[0] + "" + (char)payload[1])
            {
                case "XM":
                    return new byte[] { 0, Model, SubModel, Version[0], Version[1], Version[2], 0 };
                case "RI":
                    byte[] info = new byte[14];
                    info[1] = Rails;
                    info[2] = Switches;
                    return info;
                case "PS":
                    Switches = payload[2];
                    return new byte[14];
                case "IS":
                case "IE":
                    return new byte[2];
            }

            // A fault entry: icon 0xC?, 0xE? or 0xF?, then the range
            if (payload[0] >= 0xc0)
                return new byte[14];
            return null;
        }

        public void Dispose()
        {
            File.Delete(link);
            close(slave);
            close(master);
        }
    }
}
