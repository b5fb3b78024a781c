using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxneTo.Tests
{
    /// <summary>
    /// A socat pty pair: the program's Serial_driver opens one end as its port, the test reads and
    /// writes the other end as the dongle would. Also builds the frames a device sends.
    /// </summary>
    public sealed class Wire : IDisposable
    {
        static int count;
        readonly Process socat;
        readonly FileStream dongle;
        public readonly IxneTo_master Master;

        public Wire()
        {
            string name = "/tmp/ixneto-test-" + Process.GetCurrentProcess().Id + "-" + count++;
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + name + "-dongle pty,raw,echo=0,link=" + name + "-port");
            for (int i = 0; i < 100 && !(File.Exists(name + "-port") && File.Exists(name + "-dongle")); i++)
                Thread.Sleep(50);
            dongle = new FileStream(name + "-dongle", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Properties.Settings.Default.portName = name + "-port";
            Master = new IxneTo_master();
            Master.Show();
            Assert.EndsWith("-port ouvert\n", Master.rtfLog.Text);
        }

        /// <summary>
        /// Reads one whole ESP3 frame that the program sent.
        /// </summary>
        public byte[] ReadFrame()
        {
            byte[] header = Read(6);
            byte[] rest = Read((header[1] << 8) + header[2] + header[3] + 1);
            byte[] frame = new byte[6 + rest.Length];
            header.CopyTo(frame, 0);
            rest.CopyTo(frame, 6);
            return frame;
        }

        public byte[] Read(int length)
        {
            byte[] buffer = new byte[length];
            Task reading = Task.Run(() =>
            {
                for (int done = 0; done < length; )
                    done += dongle.Read(buffer, done, length - done);
            });
            Assert.True(reading.Wait(3000), "nothing more came on the port");
            return buffer;
        }

        /// <summary>
        /// True when nothing comes on the port within half a second.
        /// </summary>
        public bool Silent()
        {
            byte[] buffer = new byte[1];
            return !Task.Run(() => dongle.Read(buffer, 0, 1)).Wait(500);
        }

        public void Dispose()
        {
            Serial_driver.Close();
            Master.Dispose();
            dongle.Dispose();
            socat.Kill();
        }

        /// <summary>
        /// An ESP3 frame with its header and data checksums, computed with the program's CRC8.
        /// </summary>
        public static byte[] Frame(EnOceanPacketType type, byte[] data, byte[] optional)
        {
            byte[] frame = new byte[7 + data.Length + optional.Length];
            frame[0] = 0x55;
            frame[1] = (byte)(data.Length >> 8);
            frame[2] = (byte)data.Length;
            frame[3] = (byte)optional.Length;
            frame[4] = (byte)type;
            data.CopyTo(frame, 6);
            optional.CopyTo(frame, 6 + data.Length);
            for (int i = 1; i < 5; i++)
                frame[5] = Util.calc_CRC(frame[i], frame[5]);
            for (int i = 6; i < frame.Length - 1; i++)
                frame[frame.Length - 1] = Util.calc_CRC(frame[i], frame[frame.Length - 1]);
            return frame;
        }

        /// <summary>
        /// A remote-management answer of the device sourceId, heard at -rssi dBm.
        /// </summary>
        public static byte[] Answer(uint sourceId, EnOceanFunctionNumber function, byte[] payload, byte rssi = 0x40)
        {
            byte[] data = new byte[4 + payload.Length];
            data[0] = (byte)((int)function >> 8);
            data[1] = (byte)function;
            data[2] = 0x07;
            data[3] = 0xFF;
            payload.CopyTo(data, 4);
            byte[] optional = { 0, 0, 0, 0, (byte)(sourceId >> 24), (byte)(sourceId >> 16), (byte)(sourceId >> 8), (byte)sourceId, rssi, 0 };
            return Frame(EnOceanPacketType.ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND, data, optional);
        }
    }
}
