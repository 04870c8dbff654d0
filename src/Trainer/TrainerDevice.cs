using System;
using HidSharp;

namespace InterfaceTest.Trainer
{
    /// <summary>
    /// The USB side of TrainerInterface: a trainer attached as a HID device. A command goes out as
    /// one output report (report id 0, address, count, payload) and the reply comes back as one
    /// input report.
    /// </summary>
    public class TrainerDevice
    {
        HidDevice Device { get; set; }
        HidStream Stream { get; set; }

        public string ErrorText { get; set; }

        public bool IsOpen
        {
            get { return Stream != null; }
        }

        /// <summary>
        /// Keeps the first attached HID device that answers a model request ('X','M') to address
        /// with the given model.
        /// </summary>
        public bool FindTrainerDevice(int model, int address)
        {
            ErrorText = "No trainer device answered.";
            foreach (HidDevice device in DeviceList.Local.GetHidDevices())
            {
                try
                {
                    if (device.GetMaxOutputReportLength() == 0)
                        continue;

                    Device = device;
                    if (!Open())
                        continue;

                    byte[] response = new byte[9];
                    if (SendBytes((byte)address, 2, 0x58, 0x4D, 0, 7, response) && response[1] == model)
                        return true;
                }
                catch (Exception ex)
                {
                    ErrorText = ex.Message;
                }
                finally
                {
                    Close();
                }
            }

            Device = null;
            return false;
        }

        public bool Open()
        {
            if (Device == null)
            {
                ErrorText = "No trainer device was found.";
                return false;
            }

            HidStream stream;
            if (!Device.TryOpen(out stream))
            {
                ErrorText = "Unable to open " + Device.DevicePath;
                return false;
            }

            stream.ReadTimeout = 1000;
            stream.WriteTimeout = 1000;
            Stream = stream;
            return true;
        }

        public void Close()
        {
            if (Stream != null)
                Stream.Close();
            Stream = null;
        }

        public bool SendBytes(byte address, byte txCount, byte b0, byte b1, byte b2, byte rxCount, byte[] rxData)
        {
            try
            {
                // Report id 0, then the serial frame less its two lead bytes, zero-padded
                byte[] report = new byte[Device.GetMaxOutputReportLength()];
                report[1] = address;
                report[2] = txCount;
                Array.Copy(new byte[] { b0, b1, b2 }, 0, report, 3, txCount);
                Stream.Write(report);

                // The reply follows the report id
                byte[] input = Stream.Read();
                Array.Copy(input, 1, rxData, 0, Math.Min(rxCount, input.Length - 1));
                return true;
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
                return false;
            }
        }
    }
}
