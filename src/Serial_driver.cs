using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace IxneTo
{
    /// <summary>
    /// The serial line of the USB dongle: ESP3 runs at 57600 baud, 8 data bits, no parity, one
    /// stop bit. A background loop reads the port and hands the bytes to EnOcean_app.rcvProcess
    /// on the UI thread, since the controls it fills belong to that thread.
    /// </summary>
    static class Serial_driver
    {
        /// <summary>
        /// Source id put in the frames sent. Zero asks the dongle to send with its own chip id.
        /// </summary>
        public static string s_current_id = "00000000";

        static SerialPort port;
        static Thread readThread;
        static volatile bool closing;

        /// <summary>
        /// Opens the port and starts reading it; throws when the port can't be opened.
        /// </summary>
        public static void Open(string portName, Control owner)
        {
            Close();
            SerialPort opened = new SerialPort(portName, 57600, Parity.None, 8, StopBits.One);
            opened.ReadTimeout = 200;
            opened.Open();
            port = opened;
            closing = false;
            readThread = new Thread(() => ReadLoop(opened, owner));
            readThread.IsBackground = true;
            readThread.Start();
        }

        /// <summary>
        /// Stops the read loop before closing, so that no read is left on a file descriptor that
        /// the system may give to the next file opened.
        /// </summary>
        public static void Close()
        {
            if (port != null)
            {
                closing = true;
                readThread.Join();
                port.Close();
                port = null;
            }
        }

        /// <summary>
        /// Runs until Close or until the port fails.
        /// </summary>
        static void ReadLoop(SerialPort reading, Control owner)
        {
            byte[] buffer = new byte[256];
            while (!closing)
            {
                int count;
                try
                {
                    count = reading.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    // The device was unplugged.
                    break;
                }
                byte[] received = new byte[count];
                Array.Copy(buffer, received, count);
                owner.BeginInvoke(new Action(() => EnOcean_app.rcvProcess(received)));
            }
        }

        public static void Write(byte[] data, int length)
        {
            if (port == null || !port.IsOpen)
            {
                Util.LogMessage("Port série fermé: rien n'est envoyé");
                return;
            }
            port.Write(data, 0, length);
        }
    }
}
