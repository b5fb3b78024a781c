using System;
using System.Windows.Forms;

namespace IxneTo
{
    /// <summary>
    /// Byte, hex and date helpers shared by the radio code, plus the log and the text commands.
    /// </summary>
    static class Util
    {
        /// <summary>
        /// Keeps the name part of a description and puts the last button state after it in
        /// brackets, for example "Interrupteur [B ON]". An empty button keeps the description as
        /// it is; an empty description takes the product's name from its type code.
        /// </summary>
        public static string ModifyButtonDescription(string description, string button, int rorg)
        {
            int stateStart = description.IndexOf(" [");
            string name = (stateStart >= 0) ? description.Substring(0, stateStart) : description;
            if (name == "")
            {
                name = (rorg == EnOcean_app.IXNETO_RORG) ? "IxneTo+" : (rorg == EnOcean_app.SWITCH_RORG) ? "Interrupteur" : "Produit";
            }
            if (button == "")
            {
                return (description == "") ? name : description;
            }
            return name + " [" + button + "]";
        }

        /// <summary>
        /// Returns a copy of the array without its first count elements.
        /// </summary>
        public static byte[] ShiftElements(byte[] array, int count)
        {
            byte[] shifted = new byte[array.Length - count];
            Array.Copy(array, count, shifted, 0, shifted.Length);
            return shifted;
        }

        public static ushort SwapBytes16(ushort value)
        {
            return (ushort)((value >> 8) | (value << 8));
        }

        public static uint SwapBytes32(uint value)
        {
            return (value >> 24) | ((value >> 8) & 0x0000FF00) | ((value << 8) & 0x00FF0000) | (value << 24);
        }

        /// <summary>
        /// Year (offset from 2000), month and day from offset on, as "DD-MM-YYYY".
        /// </summary>
        public static string ConvertDateBytesToDateString(byte[] data, int offset)
        {
            return data[offset + 2].ToString("D2") + "-" + data[offset + 1].ToString("D2") + "-" + (data[offset] + 2000);
        }

        /// <summary>
        /// Hour, minute and second from offset on, as "HH:MM:SS".
        /// </summary>
        public static string ConvertDateBytesToTimeString(byte[] data, int offset)
        {
            return data[offset].ToString("D2") + ":" + data[offset + 1].ToString("D2") + ":" + data[offset + 2].ToString("D2");
        }

        public static void SetTabPageControlsEnabled(TabPage tabPage, bool enabled)
        {
            foreach (Control control in tabPage.Controls)
            {
                control.Enabled = enabled;
            }
        }

        /// <summary>
        /// The first length bytes as upper-case hex, two digits a byte.
        /// </summary>
        public static string ByteArrayToHexString(byte[] data, int length)
        {
            return BitConverter.ToString(data, 0, length).Replace("-", "");
        }

        /// <summary>
        /// Parses two hex digits a byte into an array of length bytes; bytes the string does not
        /// reach stay zero.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex, int length)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length && 2 * i + 1 < hex.Length; i++)
            {
                data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return data;
        }

        /// <summary>
        /// ESP3 CRC8 (polynomial 0x07) of one more byte, from the running value crc.
        /// </summary>
        public static byte calc_CRC(byte data, byte crc)
        {
            crc ^= data;
            for (int i = 0; i < 8; i++)
            {
                crc = (byte)(((crc & 0x80) != 0) ? ((crc << 1) ^ 0x07) : (crc << 1));
            }
            return crc;
        }

        /// <summary>
        /// Milliseconds from a steady clock.
        /// </summary>
        public static long timeGet()
        {
            return System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }

        public static uint ConvertHexStringToUint32(string hex)
        {
            return Convert.ToUInt32(hex, 16);
        }

        public static void LogMessage(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + ": " + message);
        }

        /// <summary>
        /// Sends a text command, such as "/SS...\r\n", on the serial port as ASCII.
        /// </summary>
        public static void SendCommand(string command, bool logCommand)
        {
            if (logCommand)
            {
                LogMessage("TX: " + command.Trim());
            }
            byte[] data = System.Text.Encoding.ASCII.GetBytes(command);
            Serial_driver.Write(data, data.Length);
        }
    }
}
