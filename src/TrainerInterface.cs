/*
 * Drives a trainer unit over one of two transports, chosen by the port number. Port 0 uses a
 * TrainerDevice, and any other number opens the matching COM port at 9600 baud with odd parity.
 * Public command methods follow one pattern: safeOpen, one or two SendBytes exchanges, a fixed
 * sleep, then safeClose on each return path, so the link is held only for a single command.
 * SendBytes frames each command, waits, reads a fixed-length reply into the caller's buffer and
 * logs both directions through AddData into Data1 and Data2. Query methods decode reply bytes into
 * the public properties, and setter methods encode their arguments into command bytes.
 */
using System;
using System.Text;
using System.IO.Ports;
using InterfaceTest.Trainer;

namespace InterfaceTest
{
    public class TrainerInterface
    {
        /// <summary>
        /// Delay in milliseconds that GetInfo passes to SendBytes; the other commands pass fixed
        /// delays instead.
        /// </summary>
        public int SendDelay { get; set; }

        /// <summary>
        /// Zero selects the TrainerDevice transport and any other value is the COM port number;
        /// every method branches on it.
        /// </summary>
        int Port { get; set; }
        /// <summary>
        /// Device address placed in each command frame; it is zero when the one-argument
        /// constructor is used, and SetAddress does not change it.
        /// </summary>
        int Address { get; set; }
        TrainerDevice UsbDevice { get; set; }
        SerialPort SerialDevice { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Supply voltages decoded by GetInfo from the two nibbles of reply byte 1, each one of 0,
        /// 5, 12, 15 or 24.
        /// </summary>
        public int Neg { get; set; }
        public int Pos { get; set; }

        /// <summary>
        /// Switch states filled by GetInfo, each 1 if its bit in reply byte 2 is set and 0
        /// otherwise.
        /// </summary>
        public int AC1 { get; set; }
        public int DC1 { get; set; }
        public int AC2 { get; set; }
        public int DC2 { get; set; }
        public int SP3 { get; set; }
        public int DC3 { get; set; }

        public int Model { get; set; }
        public int SubModel { get; set; }
        public string VersionEx { get; set; }

        /// <summary>
        /// Running transmit and receive log: Data1 holds every byte in hex, and Data2 holds the
        /// same bytes with printable ones shown as quoted characters. Both strings only grow.
        /// </summary>
        public string Data1 { get; set; }
        public string Data2 { get; set; }

        /// <summary>
        /// Set only when FindTrainerDevice or GetInfo fails; other failures just return false.
        /// </summary>
        public string ErrorText { get; set; }

        public TrainerInterface(int port)
        {
            SendDelay = 750;
            setup(port, 0);
        }

        public TrainerInterface(int port, int address)
        {
            SendDelay = 750;
            setup(port, address);
        }

        /// <summary>
        /// Only one of UsbDevice and SerialDevice is created, so each later call checks Port before
        /// touching either. Serial reads and writes time out after one second.
        /// </summary>
        void setup(int port, int address)
        {
            SendDelay = 750;
            Port = port;
            Address = address;

            if (port == 0)
            {
                UsbDevice = new TrainerDevice();
            }
            else
            {
                SerialDevice = new SerialPort("COM" + port.ToString(), 9600, Parity.Odd, 8, StopBits.One);
                SerialDevice.ReadTimeout = 1000;
                SerialDevice.WriteTimeout = 1000;
                SerialDevice.Handshake = Handshake.None;
            }
        }

        /// <summary>
        /// Any exception from opening the serial port is turned into false.
        /// </summary>
        public bool Open()
        {
            if (Port == 0)
                return UsbDevice.Open();
            else
            {
                try
                {
                    SerialDevice.Open();
                    return true;
                }
                catch (Exception) { return false; }
            }
        }

        public void Close()
        {
            if (Port == 0)
                UsbDevice.Close();
            else
                SerialDevice.Close();
        }

        /// <summary>
        /// For serial ports no lookup is made and true is returned.
        /// </summary>
        public bool FindTrainerDevice(int model, int address)
        {
            if (Port == 0)
            {
                bool b = UsbDevice.FindTrainerDevice(model, address);
                if (!b)
                    ErrorText = "Didn't find device " + model.ToString() + "  " + UsbDevice.ErrorText;

                return b;
            }
            else
                return true;        // assume serial devices exist...
        }

        /// <summary>
        /// Opens only if the link is not already open, so a command nested inside another reuses
        /// the link. On serial it also discards unread input so that stale bytes are not taken as
        /// this command's reply; any exception gives false.
        /// </summary>
        bool safeOpen()
        {
            bool b = true;
            if (Port == 0)
            {
                if (!UsbDevice.IsOpen)
                    b = UsbDevice.Open();
            }
            else
            {
                try
                {
                    if (!SerialDevice.IsOpen)
                        SerialDevice.Open();

                    SerialDevice.DiscardInBuffer();
                }
                catch (Exception) { return false; }

            }
            
            return b;
        }

        /// <summary>
        /// Closes only an open link, so it can run after a nested command has already closed it.
        /// </summary>
        void safeClose()
        {
            if (Port == 0)
            {
                if (UsbDevice.IsOpen)
                    UsbDevice.Close();
            }
            else
            {
                if (SerialDevice.IsOpen)
                    SerialDevice.Close();
            }
        }

        /// <summary>
        /// Sends one command and reads rxCount reply bytes into rxData, which must hold at least
        /// rxCount bytes. The serial frame is 0xFE 0xFF, address, txCount, then the payload, so 4 +
        /// txCount bytes are written; with txCount 2, b2 sits in the buffer but is not sent.
        /// Returns false on a read error or timeout.
        /// </summary>
        public bool SendBytes(int sleep, byte address, byte txCount, byte b0, byte b1, byte b2, byte rxCount, byte[] rxData)
        {
            if (Port == 0)
            {
                // Only 2- and 3-byte payloads are logged, while the whole rxData buffer is logged
                // afterwards, including bytes past rxCount.
                switch (txCount)
                {
                    case 2:
                        AddData(address, txCount, b0, b1);
                        break;
                    case 3:
                        AddData(address, txCount, b0, b1, b2);
                        break;
                }

                bool b = UsbDevice.SendBytes(address, txCount, b0, b1, b2, rxCount, rxData);
                AddData(rxData);
                return b;
            }

            else
            {
                byte[] buffer = new byte[32];

                buffer[0] = 0xfe;
                buffer[1] = 0xff;

                buffer[2] = address;
                buffer[3] = txCount;
                buffer[4] = b0;
                buffer[5] = b1;
                buffer[6] = b2;

                switch (txCount)
                {
                    case 2:
                        AddData(0xfe, 0xff, address, txCount, b0, b1);
                        break;
                    case 3:
                        AddData(0xfe, 0xff, address, txCount, b0, b1, b2);
                        break;
                }

                // The write is outside the try block, so a write timeout reaches the caller
                // instead of returning false.
                SerialDevice.Write(buffer, 0, 4 + txCount);

                // Gives the device time to answer before reading starts.
                System.Threading.Thread.Sleep(sleep);

                try
                {
                    // Read may return fewer than rxCount bytes without throwing, so it is repeated
                    // until the whole reply is in; a reply that stops short times out.
                    int read = 0;
                    while (read < rxCount)
                        read += SerialDevice.Read(rxData, read, rxCount - read);
                    AddData(rxData);
                    // Fixed pause after a successful reply, before the next command can go out.
                    System.Threading.Thread.Sleep(250);
                    return true;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Sends 'A', 0xFF and the new address to address 0, and counts the change as done only if
        /// the first reply byte echoes the new address. For example, SetAddress(3) needs
        /// response[0] == 3.
        /// </summary>
        public bool SetAddress(int address)
        {
            if (!safeOpen())
                return false;

            byte[] response = new byte[2];
            if (!SendBytes(750, 0x00, 3, (byte)'A', 0xff, (byte)address, 2, response))
            {
                safeClose(); 
                return false;
            }

            safeClose();
            if ( response[0] != (byte)address)
                return false;

            return true;
        }

        public bool GetInfo()
        {
            if (!safeOpen())
                return false;

            // Maps a one-hot nibble to a voltage: 1→5, 2→12, 4→15, 8→24, and anything else →0. For
            // response[1] = 0x21, neg = lookup[2] = 12 and pos = lookup[1] = 5. Nibbles 9 to 15
            // index past the table and end in the catch below.
            int[] lookup = new int[] { 0, 5, 12, 0, 15, 0, 0, 0, 24 };
            byte[] response = new byte[18];

            if (!SendBytes(SendDelay, (byte)Address, 2, 0x52, 0x49, 0, 14, response))
            {
                safeClose(); 
                return false;
            }


            try
            {
                 int neg = lookup[(response[1]&0xf0) >> 4];
                 int pos = lookup[response[1]&0x0f];

                 // trap channels swap
                 if (pos == 24 && neg != 0)
                 {
                     if (SetVoltages(0, 24))
                         neg = 0;
                 }
                 else if (neg == 24 && pos != 0)
                 {
                     if (SetVoltages(24, 0))
                         pos = 0;
                 }
                 
                 Neg = neg;
                 Pos = pos;

                // Bit 0x02 is AC1, rising to 0x40 for DC3, which is the same layout SetSwitches
                // writes.
                bool ac1 = (response[2] & 0x02) == 2;
                bool dc1 = (response[2] & 0x04) == 4;
                bool ac2 = (response[2] & 0x08) == 8;
                bool dc2 = (response[2] & 0x10) == 0x10;
                bool sp3 = (response[2] & 0x20) == 0x20;
                bool dc3 = (response[2] &0x40) == 0x40;

                AC1 = fromBool(ac1);
                DC1 = fromBool(dc1);
                AC2 = fromBool(ac2);
                DC2 = fromBool(dc2);
                SP3 = fromBool(sp3);
                DC3 = fromBool(dc3);

                
            }
            catch (Exception )
            {
                // Reached when a nibble above 8 indexes past the lookup table.
                ErrorText = "bad info...";
                safeClose();
                return false;
            }

            safeClose();
            return true;
        }
        public bool GetVersion()
        {
            if (!safeOpen())
                return false;

            byte[] response = new byte[16];

            // 15 reply bytes are read, and the version text is built from bytes 1 through 14, so
            // the first reply byte is skipped.
            if (!SendBytes(750, (byte)Address, 2, 0x52, 0x56, 0, 15, response))
            {
                safeClose();
                return false;
            }

            response[15] = 0;

            Version = ASCIIEncoding.ASCII.GetString(response, 1, 14);
            safeClose();
            return true;
        }

        public bool ReadModel()
        {
            if (!safeOpen())
                return false;

            byte[] response = new byte[9];

            if (!SendBytes(250, (byte)Address, 2, 0x58, 0x4D, 0, 7, response))
            {
                safeClose();
                return false;
            }

            // Reply bytes 3 to 5 become a dotted string; for example, 2, 0, 7 gives "2.0.7".
            Model = response[1];
            SubModel = response[2];
            VersionEx = response[3].ToString() + "." + response[4].ToString() + "." + response[5].ToString();
            safeClose();
            return true;
        }
        int fromBool(bool v)
        {
            if (v)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Sends 'I','S' and waits one second before closing. StartCmi, StartFmi and EndCai differ
        /// only in their command letters, and EndCai also waits two seconds.
        /// </summary>
        public bool StartCai()
        {
            if (!safeOpen())
                return false;

            byte[] response = new byte[18];

            if (!SendBytes(750, (byte)Address, 2, (byte)'I', (byte)'S', 0, 2, response))
            {
                safeClose();
                return false;
            }

            System.Threading.Thread.Sleep(1000);
            safeClose(); 
            return true;
        }

        public bool StartCmi()
        {
            if (!safeOpen())
                return false;

            byte[] response = new byte[18];

            if (!SendBytes(750, (byte)Address, 2, (byte)'I', (byte)'M', 0, 2, response))
            {
                safeClose();
                return false;
            }

            System.Threading.Thread.Sleep(1000);
            safeClose(); 
            return true;
        }

        public bool StartFmi()
        {
            if (!safeOpen())
                return false;

            byte[] response = new byte[18];

            if (!SendBytes(750, (byte)Address, 2, (byte)'X', (byte)'F', 0, 2, response))
            {
                safeClose();
                return false;
            }

            System.Threading.Thread.Sleep(1000);
            safeClose();
            return true;
        }
        

        public bool EndCai()
        {
            if (!safeOpen())
                return false;

            byte[] response = new byte[18];

            if (!SendBytes(750, (byte)Address, 2, (byte)'I', (byte)'E', 0, 2, response))
            {
                safeClose(); 
                return false;
            }

            System.Threading.Thread.Sleep(2000);
            safeClose(); 
            return true;
        }

        /// <summary>
        /// Builds the switch byte (AC1 0x02 through DC3 0x40), reads the current state with
        /// 'R','I', keeps bits 0x01 and 0x80 of it, then writes the result with 'P','S'. For
        /// example, ac1 and dc2 give 0x12, and with a current byte of 0x81 the written byte is
        /// 0x93.
        /// </summary>
        public bool SetSwitches(bool ac1, bool dc1, bool ac2, bool dc2, bool sp3, bool dc3)
        {
            if (!safeOpen())
                return false;

            byte bits = 0;

            if (ac1)
                bits |= 2;

            if (dc1)
                bits |= 4;

            if (ac2)
                bits |= 8;

            if (dc2)
                bits |= 0x10;

            if (sp3)
                bits |= 0x20;

            if (dc3)
                bits |= 0x40;

            byte[] response = new byte[18];
            if (!SendBytes(750, (byte)Address, 2, (byte)'R', (byte)'I', 0, 14, response))
            {
                safeClose(); 
                return false;
            }
 
            System.Threading.Thread.Sleep(250);

            // Keeps the two bits that none of the arguments set.
            bits |= (byte)(response[2] & 0x81);

            if (!SendBytes(750, (byte)Address, 3, (byte)'P', (byte)'S', bits, 14, response))
            {
                safeClose(); 
                return false;
            }

            System.Threading.Thread.Sleep(100);
            safeClose();
            return true;
        }


        /// <summary>
        /// Same read-merge-write sequence as SetSwitches, but it uses the 'X','I' read and 'X','P'
        /// write commands.
        /// </summary>
        public bool SetSwitchesEx(bool ac1, bool dc1, bool ac2, bool dc2, bool ac3, bool dc3)
        {
            if (!safeOpen())
                return false;

            byte bits = 0;

            if (ac1)
                bits |= 2;

            if (dc1)
                bits |= 4;

            if (ac2)
                bits |= 8;

            if (dc2)
                bits |= 0x10;

            if (ac3)
                bits |= 0x20;

            if (dc3)
                bits |= 0x40;

            byte[] response = new byte[18];
            if (!SendBytes(750, (byte)Address, 2, (byte)'X', (byte)'I', 0, 14, response))
            {
                safeClose(); 
                return false;
            }
 
            System.Threading.Thread.Sleep(250);

            bits |= (byte)(response[2] & 0x81);

            if (!SendBytes(750, (byte)Address, 3, (byte)'X', (byte)'P', bits, 14, response))
            {
                safeClose(); 
                return false;
            }

            System.Threading.Thread.Sleep(100);
            safeClose();
            return true;
        }

        /// <summary>
        /// Read-modify-write of one switch: clears its bit in the current state, then ORs in value
        /// times that bit. For example, "DC1" with value 1 on 0x02 gives 0x06. A value other than 0
        /// or 1 lands on another bit, such as AC1 with 2 setting DC1's bit. An unrecognised name
        /// resends the current byte unchanged.
        /// </summary>
        public bool ChangeSwitch(string switchx, int value)
        {
            if (!safeOpen())
                return false;

            byte[] response = new byte[18];
            if (!SendBytes(750, (byte)Address, 2, (byte)'R', (byte)'I', 0, 14, response))
            {
                safeClose(); 
                return false;
            }

            System.Threading.Thread.Sleep(250);

            byte next = response[2];
            if (switchx == "AC1")
            {
                next = (byte)((response[2] & 0xfd) | 2 * value);
            }
            else if (switchx == "DC1")
            {
                next = (byte)((response[2] & 0xfb) | 4 * value);
            }
            else if (switchx == "AC2")
            {
                next = (byte)((response[2] & 0xf7) | 8 * value);
            }
            else if (switchx == "DC2")
            {
                next = (byte)((response[2] & 0xef) | 0x10 * value);
            }
            else if (switchx == "SP3")
            {
                next = (byte)((response[2] & 0xdf) | 0x20 * value);
            }
            else if (switchx == "DC3")
            {
                next = (byte)((response[2] & 0xbf) | 0x40 * value);
            }

            // The result of the write is returned after closing, and the state is not read back.
            bool b = SendBytes(750, (byte)Address, 3, (byte)'P', (byte)'S', next, 14, response);
  
            safeClose();

            System.Threading.Thread.Sleep(100);
            return b;
        }

        /// <summary>
        /// Sends the negative rail as an upper-nibble bit with '-', then the positive rail as a
        /// lower-nibble bit with '+'; this is the same nibble layout GetInfo decodes. Voltages
        /// other than 0, 5, 12, 15 and 24 send no bit.
        /// </summary>
        public bool SetVoltages(int neg, int pos)
        {
            if (!safeOpen())
                return false;

            // trap channels swap
            if (pos == 24 && neg != 0)
            {
                // 24 V on one side forces the other side to 0, so (12, 24) is sent as (0, 24);
                // when both are 24, the positive side keeps it.
                neg = 0;
            }
            else if (neg == 24 && pos != 0)
            {
                pos = 0;
            }

            byte bits = 0;
            switch (neg)
            {
                case 0:
                    bits |= 0;
                    break;
                case 5:
                    bits |= 0x10;
                    break;
                case 12:
                    bits |= 0x20;
                    break;
                case 15:
                    bits |= 0x40;
                    break;
                case 24:
                    bits |= 0x80;
                    break;
            }

            byte[] response = new byte[18];
            if (!SendBytes(750, (byte)Address, 2, (byte)'-', bits, 0, 14, response))
            {
                safeClose(); 
                return false;
            }
            
            System.Threading.Thread.Sleep(250);
            bits = 0;
            // Positive
            switch (pos)
            {
                case 0:
                    bits |= 0;
                    break;
                case 5:
                    bits |= 0x01;
                    break;
                case 12:
                    bits |= 0x02;
                    break;
                case 15:
                    bits |= 0x04;
                    break;
                case 24:
                    bits |= 0x08;
                    break;
            }

            if (!SendBytes(750, (byte)Address, 2, (byte)'+', bits, 0, 14, response))
            {
                safeClose(); 
                return false;
            }

            safeClose();            
            return true;
        }

        /// <summary>
        /// Maps 0, 3 and 5 to 0x00, 0x01 and 0x02, and any other value sends 0.
        /// </summary>
        public bool SetAux(int aux)
        {
            if (!safeOpen())
                return false;

            byte bits = 0;
            switch (aux)
            {
                case 0:
                    bits = 0;
                    break;
                case 3:
                    bits = 0x01;
                    break;
                case 5:
                    bits = 0x02;
                    break;
            }

            byte[] response = new byte[18];
            if (!SendBytes(750, (byte)Address, 3, (byte)'X', (byte)'+', bits, 2, response))
            {
                safeClose(); 
                return false;
            }
            System.Threading.Thread.Sleep(100);

            safeClose();
            return true;
        }

        /// <summary>
        /// Packs bncin into the high nibble and bncout into the low one, so (2, 3) gives 0x23.
        /// Values above 15 run into the other nibble or are cut by the byte cast.
        /// </summary>
        public bool SetBncs(int bncin, int bncout)
        {
            if (!safeOpen())
                return false;

            byte bits = (byte)((bncin << 4) + bncout);

            byte[] response = new byte[2];
            if (!SendBytes(750, (byte)Address, 3, (byte)'X', (byte)'B', bits, 2, response))
            {
                safeClose(); 
                return false;
            }
            System.Threading.Thread.Sleep(100);

            safeClose();
            return true;
        }

        public bool SetSpeaker(int speaker)
        {
            if (!safeOpen())
                return false;

            // Only the low byte of speaker is sent.
            byte bits = (byte)speaker;

            byte[] response = new byte[2];
            if (!SendBytes(750, (byte)Address, 3, (byte)'X', (byte)'S', bits, 2, response))
            {
                safeClose();
                return false;
            }

            System.Threading.Thread.Sleep(100);
            safeClose();
            return true;
        }


        /// <summary>
        /// Packs pc and channel into one byte as SetBncs does, and returns the reading as a
        /// big-endian 16-bit value from reply bytes 1 and 2. For example, 0x01, 0x2C gives 300.
        /// </summary>
        public bool ReadChannel(int pc, int channel, ref int value)
        {
            if (!safeOpen())
                return false;

            byte[] val = new byte[3];

            byte bits = (byte)((((byte)pc) << 4) + (byte)channel);

            if (!SendBytes(750, (byte)Address, 3, (byte)'X', (byte)'C', bits, 3, val))
            {
                safeClose();
                return false;
            }

            value = 256 * val[1] + val[2];

            safeClose();
            System.Threading.Thread.Sleep(100);
            return true;
        }



        /// <summary>
        /// Sends each comma- or semicolon-separated entry as its own two-byte command. The input is
        /// upper-cased first, and a failed send stops the remaining entries.
        /// </summary>
        public bool SendFaults(string faults)
        {
            if (!safeOpen())
                return false;

            // Each entry has the form letter, one digit, two digits, e.g. "F312" sends icon 0xF3
            // and range 12. A short or non-numeric entry throws after the port is closed, so an
            // empty string or a trailing separator also throws.
            string[] list = faults.ToUpper().Split(new char[] { ',', ';' });
            try
            {
                foreach (string entry in list)
                {
                    int s = int.Parse(entry.Substring(1, 1));

                    byte icon = 0;
                    // Letters other than C, F and E leave the icon byte at 0.
                    switch (entry[0])
                    {
                        case 'C':
                            icon = (byte)(0xc0 + s);
                            break;
                        case 'F':
                            icon = (byte)(0xf0 + s);
                            break;
                        case 'E':
                            icon = (byte)(0xe0 + s);
                            break;
                    }

                    // The two digits are read as decimal, so the range 12 in "F312" is sent as
                    // 0x0C.
                    byte range = (byte)int.Parse(entry.Substring(2, 2));

                    byte[] response = new byte[18];
                    if (!SendBytes(750, (byte)Address, 2, icon, range, 0, 14, response))
                    {
                        safeClose();
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                safeClose();
                throw;
            }

            safeClose();
            return true;
        }

        /// <summary>
        /// Called by SendBytes with transmit frames and reply buffers. Digits, letters, space, '#',
        /// '-' and '.' appear quoted in Data2, and any other byte appears as hex.
        /// </summary>
        public void AddData(params byte[] bytes)
        {
            int count = 0;
            foreach (byte b in bytes)
            {
                Data1 += b.ToString("X2") + " ";
                if (b >= (byte)'0' && b <= (byte)'9')
                    Data2 += "'" + ((char)b).ToString() + "' ";
                else if (b >= (byte)'A' && b <= (byte)'Z')
                    Data2 += "'" + ((char)b).ToString() + "' ";
                else if (b >= (byte)'a' && b <= (byte)'z')
                    Data2 += "'" + ((char)b).ToString() + "' ";
                else if (b == (byte)' ')
                    Data2 += "'  ' ";
                else if (b == (byte)'#')
                    Data2 += "'#' ";
                else if (b == (byte)'-')
                    Data2 += "'-' ";
                else if (b == (byte)'.')
                    Data2 += "'.' ";
                else
                    Data2 += b.ToString("X2") + " ";

                count++;
                // Both logs get a four-space gap after every eight bytes, so 16 bytes form two
                // groups, and each call ends its line with CRLF.
                if (count == 8)
                {
                    Data1 += "    ";
                    Data2 += "    ";
                    count = 0;
                }
            }

            Data1 += "\r\n";
            Data2 += "\r\n";
        }
    }
}
