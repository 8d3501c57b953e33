/*
 * Loads a Propeller program into the chip's RAM, or into its EEPROM, over a serial port, and then
 * runs it. Boot and Reprogram open the port and read the whole stream into memory. StartComm
 * resets the chip, runs an LFSR-based handshake and sends a command word, and SendProgram then
 * streams the program as encoded longs. Each phase reports success or failure as single response
 * bits read by ReceiveBit. The LFSR state in _LFSR is shared by the transmit and check halves of
 * the handshake, so StartComm must reset it before use.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace PropellerBooter {

    ///<summary>Downloads and runs propeller programs over serial.</summary>
    public class Booter {
        /// <summary>
        /// Command words sent by StartComm after the handshake, telling the chip what to do with
        /// the program that follows.
        /// </summary>
        private const uint COMMAND_LOAD_RAM_AND_RUN = 0x00000001;
        private const uint COMMAND_LOAD_EEPROM_AND_RUN = 0x00000003;
        private SerialPort m_SerialPort = null;
        /// <summary>
        /// LFSR state, reset to 0x50 at the start of each handshake and advanced by IterateLFSR.
        /// </summary>
        private byte _LFSR = 0x50;

        public Booter(string portName) {
            // The port is only configured here, as 115200 baud, 8 data bits, no parity and one
            // stop bit. It is not opened until a download starts.
            m_SerialPort = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            m_SerialPort.ReadTimeout = 3000;
        }

        ///<summary>Gets the available serial ports.</summary>
        public static string[] GetPortNames() {
            return SerialPort.GetPortNames();
        }

        ///<summary>The name of the port associated with the propeller.</summary>
        public string PortName {
            get { return m_SerialPort.PortName; }
            set {
                // The port name can be changed only while the port is closed, so an open
                // connection is not retargeted.
                if (m_SerialPort.IsOpen) throw new InvalidOperationException("Cannot set PortName while Serial is open!");
                m_SerialPort.PortName = value;
            }
        }

        ///<summary>Resets the Propeller chip.</summary>
        public void ResetPropeller() {
            // Restores the port's earlier open state afterwards, so that StartComm's call leaves
            // the port open for the rest of the download.
            bool wasOpen = m_SerialPort.IsOpen;
            if (!wasOpen) m_SerialPort.Open();
            // Raises DTR for 10 ms and then drops it, a short pulse on that line.
            m_SerialPort.DtrEnable = true;
            Thread.Sleep(10);
            m_SerialPort.DtrEnable = false;
            if (!wasOpen) m_SerialPort.Close();
        }

        ///<summary>Reprograms the Propeller's EEPROM with the given binary file.</summary>
        public void Reprogram(string filename) {
            Stream s = File.OpenRead(filename);
            try {
                Reprogram(s);
            } finally {
                s.Close();
            }
        }

        ///<summary>Reprograms the Propeller's EEPROM with data read in from a stream.</summary>
        public void Reprogram(Stream stream) {
            try {
                m_SerialPort.Open();
                // The whole stream is buffered, so stream.Length must be supported.
                byte[] programData = new byte[stream.Length];
                stream.Read(programData, 0, programData.Length);

                StartComm(COMMAND_LOAD_EEPROM_AND_RUN);
                SendProgram(programData);

                // Waits after the RAM checksum bit that SendProgram checks. Up to 5000 ms for the
                // programming result, then 2500 ms for the verify result. In both cases a true bit
                // means failure.
                bool eepromProgramFailed = ReceiveBit(true, 5000);
                if (eepromProgramFailed)
                    throw new ApplicationException("EEPROM Programming Failed!");

                bool eepromVerifyFailed = ReceiveBit(true, 2500);
                if (eepromVerifyFailed)
                    throw new ApplicationException("EEPROM Verification Failed!");
            } finally {
                m_SerialPort.Close();
            }
        }

        ///<summary>Loads the Propeller's RAM with the given file and executes it.</summary>
        public void Boot(string filename) {
            Stream s = File.OpenRead(filename);
            try {
                Boot(s);
            } finally {
                s.Close();
            }
        }

        ///<summary>Loads the Propeller's RAM with the data read from the given stream and executes it.</summary>
        public void Boot(Stream stream) {
            try {
                m_SerialPort.Open();
                byte[] programData = new byte[stream.Length];
                stream.Read(programData, 0, programData.Length);

                StartComm(COMMAND_LOAD_RAM_AND_RUN);
                SendProgram(programData);
            } finally {
                m_SerialPort.Close();
            }
        }

        ///<summary>Sends a program to the Propeller chip.</summary>
        private void SendProgram(byte[] programData) {
            // Rounds up to whole 32-bit longs. For example, 5 bytes gives (5+3)>>2 = 2 longs, and
            // Array.Resize pads the array to 8 bytes with zeros. Only the local copy is resized.
            int numLongs = ((programData.Length + 3) >> 2);
            TransmitEncodedLong((uint)numLongs);
            Array.Resize(ref programData, numLongs << 2);

            for (int i = 0; i < numLongs; i++) {
                int j = (i << 2);
                // Builds each long little-endian, with byte j in the lowest 8 bits.
                uint data = ((uint)programData[j + 3] << 24) | ((uint)programData[j + 2] << 16) | ((uint)programData[j + 1] << 8) | (uint)programData[j];
                TransmitEncodedLong(data);
            }
            m_SerialPort.BaseStream.Flush();

            bool ramProgramFailed = ReceiveBit(true, 2500);
            if (ramProgramFailed) {
                throw new ApplicationException("RAM Checksum failed!");
            }
        }

        ///<summary>Negotiation data with the Propeller chip.</summary>
        ///
        ///<param name="command">
        ///LoadEEPROMandRun = $0000_0003
        ///LoadRAMandRun    = $0000_0001
        ///</param>
        ///
        ///<returns>The returned protocol value.</returns>
        private int StartComm(uint command) {
            ResetPropeller();

            // Wait after the reset before starting the handshake.
            Thread.Sleep(90);
            ResetLFSR();

            byte[] buffer = new byte[251];
            buffer[0] = 0xF9;
            for (int i = 1; i < 251; i++) {
                // Each of the 250 bytes is 0xFE or 0xFF, chosen by the next LFSR bit.
                buffer[i] = (byte)(0xFE | (IterateLFSR() ? 1 : 0));
            }

            m_SerialPort.Write(buffer, 0, 251);

            byte[] initFrame = new byte[258];
            for (int i = 0; i < 258; i++) {
                initFrame[i] = 0xF9;
            }
            m_SerialPort.Write(initFrame, 0, 258);
            m_SerialPort.BaseStream.Flush();

            // These checks continue the same LFSR sequence rather than restarting it, so the
            // expected bits are LFSR outputs 251 to 500.
            for (int i = 0; i < 250; i++) {
                bool testBit = ReceiveBit(false, 100) == IterateLFSR();
                if (!testBit)
                    throw new ApplicationException("Receiving LFSR data failed!");
            }

            byte versionID = 0x00;
            for (int i = 0; i < 8; i++) {
                // Bits arrive least significant first. Each shift right followed by adding 0x80
                // leaves the first bit received in bit 0 after eight rounds.
                versionID >>= 1;
                versionID += (byte)(ReceiveBit(false, 100) ? 0x80 : 0);
            }

            TransmitEncodedLong(command);

            return versionID;
        }

        ///<summary>Receives a response bit from the Propeller.</summary>
        private bool ReceiveBit(bool echoOn, int msecs) {
            DateTime startTime = DateTime.Now;
            // In echo mode the loop sends 0xF9 every 25 ms until a reply arrives or msecs runs
            // out. Without echo it reads at once, and the wait is bounded only by the port's
            // ReadTimeout.
            while (!echoOn || DateTime.Now - startTime < TimeSpan.FromMilliseconds(msecs)) {
                if (echoOn) {
                    m_SerialPort.Write(new byte[] { 0xF9 }, 0, 1);
                    Thread.Sleep(25);
                }

                if (!echoOn || m_SerialPort.BytesToRead > 0) {
                    // Only 0xFE (0) and 0xFF (1) are accepted. Any other byte wraps to a value
                    // above 1 and throws.
                    byte rx = (byte)(m_SerialPort.ReadByte() - 0xFE);
                    if (rx > 1) {
                        throw new ApplicationException("Receiving bit failed!");
                    }
                    return (rx == 1);
                }
            }
            throw new TimeoutException("Receiving bit in echo mode timed out!");
        }

        ///<summary>Sends the specified data to the Propeller.</summary>
        private void TransmitEncodedLong(uint data) {
            byte[] buffer = new byte[11];
            for (int i = 0; i < 11; i++) {
                // Packs 3 data bits into bits 0, 3 and 6 of each byte, which covers 32 bits in 11
                // bytes. The last byte also gets 0x60. For example, data 5 gives 0xD3, then nine
                // 0x92 bytes, then 0xF2.
                buffer[i] = (byte)(0x92 | ((i == 10 ? 0xff : 0) & 0x60) | ((data & 0x00000001) | ((data & 0x00000002) << 2) | ((data & 0x00000004) << 4)));
                data >>= 3;
            }
            m_SerialPort.Write(buffer, 0, 11);
        }

        private void ResetLFSR() { _LFSR = 0x50; }

        private bool IterateLFSR() {
            // Returns the current low bit, then shifts left and feeds the XOR of bits 7, 5, 4 and
            // 1 into bit 0. For example, 0x50 returns false and becomes 0xA1.
            bool ret = ((_LFSR & 0x01) == 0x01);
            _LFSR = (byte)((_LFSR << 1) | ((((_LFSR >> 7) ^ (_LFSR >> 5) ^ (_LFSR >> 4) ^ (_LFSR >> 1)) & 1)));
            return ret;
        }
    }
}
