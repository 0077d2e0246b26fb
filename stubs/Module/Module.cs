// Stand-in for the radio module: no module is attached to these machines, so this program opens a
// pseudo-terminal, links it as COM<n> and answers the commands that the configurator sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SolveMex
{
    public sealed class Module : IDisposable
    {

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {

            public int Fd;
            public short Events;
            public short Revents;

        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int poll(PollFd[] fds, UIntPtr count, int timeout);
        [DllImport("libc")] static extern int close(int fd);

        const int OpenReadWriteNoControllingTerminal = 0x0002 | 0x0100;

        readonly int master;
        readonly string linkPath;
        readonly uint nodeType;
        readonly byte[] firmware;
        readonly byte[] serialNumber = new byte[14];
        readonly Thread thread;
        volatile bool stopping;

        /// <summary>
        /// The 84-byte blocked-channel mask that the module holds; its entries may be set directly,
        /// as another tool may have set them on a real module.
        /// </summary>
        public byte[] Mask { get; } = new byte[84];

        /// <summary>
        /// The output power level last set, or -1 while none has been set.
        /// </summary>
        public int PowerLevel { get; private set; } = -1;

        /// <summary>
        /// The flex mode last set, "pin" or "button", or null while none has been set.
        /// </summary>
        public string FlexMode { get; private set; }

        /// <summary>
        /// Opens a pseudo-terminal, links its slave at linkPath and starts answering on it.
        /// Firmware is given as major, minor, patch.
        /// </summary>
        public Module(string linkPath, uint nodeType, byte[] firmware, string serialNumber)
        {

            this.linkPath = linkPath;
            this.nodeType = nodeType;

            // The module sends one byte that is not shown, then patch, minor and major.
            this.firmware = new byte[] { 0, firmware[2], firmware[1], firmware[0] };
            Encoding.ASCII.GetBytes(serialNumber, 0, serialNumber.Length, this.serialNumber, 0);

            master = posix_openpt(OpenReadWriteNoControllingTerminal);

            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {

                throw new IOException("No pseudo-terminal could be opened.");

            }

            File.Delete(linkPath);
            File.CreateSymbolicLink(linkPath, Marshal.PtrToStringAnsi(ptsname(master)));

            thread = new Thread(Answer);
            thread.IsBackground = true;
            thread.Start();

        }

        /// <summary>
        /// Stops answering, closes the pseudo-terminal and removes the link.
        /// </summary>
        public void Dispose()
        {

            stopping = true;
            thread.Join();
            close(master);
            File.Delete(linkPath);

        }

        /// <summary>
        /// Reads one byte from the master side, or returns -1 once the module is stopping. While
        /// no program has the port open a read fails, so it waits briefly and tries again.
        /// </summary>
        int ReadByte()
        {

            PollFd[] fds = new PollFd[] { new PollFd { Fd = master, Events = 1 } };
            byte[] buffer = new byte[1];

            while (!stopping)
            {

                if (poll(fds, (UIntPtr) 1, 100) > 0)
                {

                    if ((long) read(master, buffer, (IntPtr) 1) == 1)
                    {

                        return buffer[0];

                    }

                    Thread.Sleep(20);

                }

            }

            return -1;

        }

        /// <summary>
        /// Writes the bytes to the master side, so the program reads them from the port.
        /// </summary>
        void Send(params byte[] data)
        {

            write(master, data, (IntPtr) data.Length);

        }

        /// <summary>
        /// Answers one command byte at a time until the module is stopping.
        /// </summary>
        void Answer()
        {

            int command;

            while ((command = ReadByte()) >= 0)
            {

                switch ((char) command)
                {

                    case '-':

                        Send((byte) '+');

                        break;

                    case '?':

                        Send(BitConverter.GetBytes(nodeType));

                        break;

                    case 'v':

                        Send(firmware);

                        break;

                    case 'n':

                        Send(serialNumber);

                        break;

                    case 'C':

                        Send(Mask);

                        break;

                    case 'c':

                        List<int> blocked = new List<int>();

                        for (int i = 0; i < Mask.Length; i++)
                        {

                            Mask[i] = (byte) ReadByte();

                            if (Mask[i] != 0)
                            {

                                blocked.Add(i);

                            }

                        }

                        Console.WriteLine("Blocked mask entries: " + (blocked.Count == 0 ? "none" : string.Join(",", blocked)));
                        Send((byte) '1');

                        break;

                    case 'o':

                        PowerLevel = ReadByte();
                        Console.WriteLine("Output power level: " + PowerLevel);
                        Send((byte) '1');

                        break;

                    case 'm':

                        // Button mode carries one more byte after the 'b'.
                        if (ReadByte() == 'b')
                        {

                            ReadByte();
                            FlexMode = "button";

                        }
                        else
                        {

                            FlexMode = "pin";

                        }

                        Console.WriteLine("Flex mode: " + FlexMode);
                        Send((byte) '1');

                        break;

                }

            }

        }

        /// <summary>
        /// Starts the stand-in as COM[n] in the working directory: [n] [node type] [firmware] [serial].
        /// </summary>
        static void Main(string[] args)
        {

            uint nodeType = args.Length > 1 ? uint.Parse(args[1]) : 268435713u;
            string[] version = (args.Length > 2 ? args[2] : "1.2.5").Split('.');
            string serialNumber = args.Length > 3 ? args[3] : "SN20260001";

            byte[] firmware = new byte[] { byte.Parse(version[0]), byte.Parse(version[1]), byte.Parse(version[2]) };
            ManualResetEvent stop = new ManualResetEvent(false);

            using (Module module = new Module("COM" + args[0], nodeType, firmware, serialNumber))
            {

                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                Console.WriteLine("Module stand-in on COM" + args[0] + ". Ctrl+C stops it.");
                stop.WaitOne();

            }

        }

    }
}
