// A plain stand-in for the Parallax Propeller chip, not the chip: it answers Booter's boot protocol
// on a pseudo-terminal, written from what Booter.cs sends and expects.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PropellerBooter.Stubs {

    ///<summary>Answers the Propeller's boot protocol on a pseudo-terminal.</summary>
    public class Propeller {
        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        private const int O_RDWR_NOCTTY = 0x102;
        private FileStream m_Master;
        private byte m_LFSR;

        ///<summary>The slave end of the pseudo-terminal: the chip's serial port.</summary>
        public string PortName { get; }
        public uint Command { get; private set; }
        public byte[] Ram { get; private set; }
        public byte[] Eeprom { get; private set; }

        public Propeller() {
            int master = posix_openpt(O_RDWR_NOCTTY);
            grantpt(master);
            unlockpt(master);
            PortName = Marshal.PtrToStringAnsi(ptsname(master));
            m_Master = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 0);
            open(PortName, O_RDWR_NOCTTY); // held open: the line stays up between Booter's opens
        }

        public static void Main(string[] args) {
            Propeller chip = new Propeller();
            File.Delete(args[0]);
            File.CreateSymbolicLink(args[0], chip.PortName);
            chip.Serve();
        }

        ///<summary>Serves downloads until the process ends.</summary>
        public void Serve() {
            while (true) {
                while (m_Master.ReadByte() != 0xF9) { }
                m_LFSR = 0x50;
                bool matched = true;
                for (int i = 0; i < 250; i++)
                    matched &= m_Master.ReadByte() == (0xFE | (IterateLFSR() ? 1 : 0));
                if (!matched) continue;
                for (int i = 0; i < 258; i++)
                    AnswerBit(i < 250 ? IterateLFSR() : i == 250); // then version 1, least significant bit first

                uint command = ReadLong();
                byte[] image = new byte[ReadLong() * 4];
                byte sum = 0;
                for (int i = 0; i < image.Length; i += 4)
                    BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(i), ReadLong());
                foreach (byte b in image) sum += b;
                bool good = (sum == 0x14); // with the two stack-frame longs 0xFFF9FFFF the total is 0
                if (good) {
                    Command = command;
                    Ram = image;
                    // Only command 3 fills Eeprom here. The chip also programs EEPROM for command
                    // 2 and then shuts down, but this stub gives command 2 neither that nor the
                    // two EEPROM answers.
                    if (command == 3) Eeprom = image;
                    Console.WriteLine(command == 3 ? "programmed {0} bytes into EEPROM and running" : "loaded {0} bytes into RAM and running", image.Length);
                }
                AnswerBit(!good);
                if (good && command == 3) {
                    AnswerBit(false);
                    AnswerBit(false);
                }
            }
        }

        ///<summary>Answers the next 0xF9 with one bit.</summary>
        private void AnswerBit(bool bit) {
            while (m_Master.ReadByte() != 0xF9) { }
            m_Master.WriteByte((byte)(0xFE | (bit ? 1 : 0)));
        }

        ///<summary>Decodes a long from 11 bytes, 3 bits a byte (bits 0, 3 and 6), least significant first.</summary>
        private uint ReadLong() {
            ulong data = 0;
            for (int i = 0; i < 11; i++) {
                int b = m_Master.ReadByte();
                data |= (ulong)((b & 1) | ((b >> 2) & 2) | ((b >> 4) & 4)) << (3 * i);
            }
            return (uint)data;
        }

        private bool IterateLFSR() {
            bool bit = ((m_LFSR & 0x01) == 0x01);
            m_LFSR = (byte)((m_LFSR << 1) | (((m_LFSR >> 7) ^ (m_LFSR >> 5) ^ (m_LFSR >> 4) ^ (m_LFSR >> 1)) & 1));
            return bit;
        }
    }
}
