/*
 * Stand-in, not part of IxneTo: the USB EnOcean dongle and the radio world behind it, for
 * machines that have neither. It holds the other end of a socat pty pair whose first end is the
 * program's port, decodes the ESP3 frames the program sends (sync byte, header and data CRC8)
 * and answers as two IxneTo+ devices would, from the state it keeps for them. A line typed on its
 * standard input, "<switch id> <data byte>" in hex (for example FEF00001 50), sends the F6
 * telegram of a wall switch press.
 *
 * Usage: mono DeviceStandIn.exe <pty path>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace IxneTo.Stubs
{
    static class Program
    {
        static FileStream port;
        static readonly object writing = new object();
        static readonly List<Device> devices = new List<Device>();

        static void Main(string[] args)
        {
            // A weekday schedule (on at 07:00, off and locked at 22:00), the other rows off and
            // locked at 00:00, as the program's grid shows them.
            Device first = new Device { Id = 0x0181A001, Serial = 100001, Buttons = 2, Rssi = 0x3C, State = 1 };
            first.Schedule = new byte[] { 0xFC, 0x47, 0xFC, 0x36, 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20 };
            Device.Put32(first.Pairs, 0, 0xFEF00001);
            first.AddEvent(1, 0);
            first.AddEvent(0, 0);
            Device second = new Device { Id = 0x0181A002, Serial = 100002, Buttons = 4, Rssi = 0x48 };
            second.Schedule = new byte[] { 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20 };
            second.AddEvent(3, 0);
            devices.Add(first);
            devices.Add(second);

            port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Thread switches = new Thread(ReadSwitchLines);
            switches.IsBackground = true;
            switches.Start();
            Console.WriteLine("Devices 0181A001 and 0181A002 on " + args[0]);
            while (true)
            {
                ReadFrame();
            }
        }

        static byte Crc(byte[] data, int offset, int length)
        {
            byte crc = 0;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (byte)(((crc & 0x80) != 0) ? ((crc << 1) ^ 0x07) : (crc << 1));
            }
            return crc;
        }

        static byte[] Read(int length)
        {
            byte[] data = new byte[length];
            for (int done = 0; done < length; )
            {
                int count = port.Read(data, done, length - done);
                if (count == 0)
                    Environment.Exit(0);
                done += count;
            }
            return data;
        }

        /// <summary>
        /// Waits for a sync byte, then takes the frame if both its checksums hold.
        /// </summary>
        static void ReadFrame()
        {
            if (Read(1)[0] != 0x55)
                return;
            byte[] header = Read(5);
            if (Crc(header, 0, 4) != header[4])
            {
                Console.WriteLine("bad header checksum");
                return;
            }
            int dataLength = (header[0] << 8) + header[1];
            byte[] body = Read(dataLength + header[2] + 1);
            if (Crc(body, 0, body.Length - 1) != body[body.Length - 1])
            {
                Console.WriteLine("bad data checksum");
                return;
            }
            if ((EnOceanPacketType)header[3] != EnOceanPacketType.ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND || dataLength < 4 || header[2] < 8)
                return;
            EnOceanFunctionNumber function = (EnOceanFunctionNumber)((body[0] << 8) + body[1]);
            byte[] payload = new byte[dataLength - 4];
            Array.Copy(body, 4, payload, 0, payload.Length);
            uint destination = ((uint)body[dataLength] << 24) | ((uint)body[dataLength + 1] << 16) | ((uint)body[dataLength + 2] << 8) | body[dataLength + 3];
            Console.WriteLine("<- " + function + " for " + destination.ToString("X8"));
            foreach (Device device in devices)
            {
                if (destination == 0xFFFFFFFF || destination == device.Id)
                    Handle(device, function, payload);
            }
        }

        static ushort Get16(byte[] payload)
        {
            return (ushort)((payload[0] << 8) + payload[1]);
        }

        static void Handle(Device device, EnOceanFunctionNumber function, byte[] payload)
        {
            DateTime clock = device.Clock;
            switch (function)
            {
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_ID:
                    // The answer carries the device's EEP, D2-01-<buttons>, whose first byte is
                    // the type code the program lists the device under.
                    Answer(device, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_ID_ANSWER, new byte[] { 0xD2, 0x01, device.Buttons });
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ID:
                    Answer(device, function, device.Status());
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_SCHEDULE:
                    Answer(device, function, device.Schedule);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_PAIR:
                    Answer(device, function, device.Pairs);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_INFO:
                    Answer(device, function, device.Info());
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SPOOL:
                    for (int i = 0; i < device.Events.Count; i++)
                        Answer(device, function, device.Event(i));
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_SCHEDULE:
                    Array.Copy(payload, device.Schedule, 16);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_PAIR:
                    Array.Copy(payload, device.Pairs, 40);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_DELAY:
                    device.Delay = Get16(payload);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_DELAY_MODE:
                    device.DelayMode = payload[0];
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_REPEATER:
                    device.Repetition = payload[0];
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ALIVE:
                    device.AliveDelay = Get16(payload);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_INIT:
                    device.InitDelay = Get16(payload);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUOTA:
                    device.Quota = Get16(payload);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SET_DATE:
                    device.Clock = new DateTime(2000 + payload[0], payload[1], payload[2]) + clock.TimeOfDay;
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SET_CLOCK:
                    device.Clock = clock.Date + new TimeSpan(payload[0], payload[1], payload[2]);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_OFF:
                    device.State = 0;
                    device.AddEvent(0, 0);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ON:
                    device.State = 1;
                    device.AddEvent(1, 0);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_UNLOCK:
                    device.State = 0;
                    device.AddEvent(2, 0);
                    break;
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_LOCK:
                    device.State = 0xFF;
                    device.AddEvent(3, 0);
                    break;
            }
        }

        /// <summary>
        /// A remote-management frame from the device: function, manufacturer 0x7FF, payload; then
        /// destination (the dongle, 0), the device's id, its signal and no delay.
        /// </summary>
        static void Answer(Device device, EnOceanFunctionNumber function, byte[] payload)
        {
            byte[] data = new byte[4 + payload.Length];
            data[0] = (byte)((int)function >> 8);
            data[1] = (byte)function;
            data[2] = 0x07;
            data[3] = 0xFF;
            payload.CopyTo(data, 4);
            byte[] optional = new byte[10];
            Device.Put32(optional, 4, device.Id);
            optional[8] = device.Rssi;
            Send(EnOceanPacketType.ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND, data, optional);
            Console.WriteLine("-> " + function + " from " + device.Id.ToString("X8"));
        }

        static void Send(EnOceanPacketType type, byte[] data, byte[] optional)
        {
            byte[] frame = new byte[7 + data.Length + optional.Length];
            frame[0] = 0x55;
            frame[1] = (byte)(data.Length >> 8);
            frame[2] = (byte)data.Length;
            frame[3] = (byte)optional.Length;
            frame[4] = (byte)type;
            frame[5] = Crc(frame, 1, 4);
            data.CopyTo(frame, 6);
            optional.CopyTo(frame, 6 + data.Length);
            frame[frame.Length - 1] = Crc(frame, 6, data.Length + optional.Length);
            lock (writing)
            {
                port.Write(frame, 0, frame.Length);
                port.Flush();
                // Radio telegrams come one after another, not in one burst.
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Each line "<switch id> <data byte>" sends the RPS telegram of that switch: F6, the
        /// data byte, the id, status 0x30; heard by the dongle at -45 dBm.
        /// </summary>
        static void ReadSwitchLines()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] fields = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != 2)
                    continue;
                byte[] data = new byte[7];
                data[0] = 0xF6;
                data[1] = Convert.ToByte(fields[1], 16);
                Device.Put32(data, 2, Convert.ToUInt32(fields[0], 16));
                data[6] = 0x30;
                Send(EnOceanPacketType.ENOCEAN_PACKET_TYPE_RADIO_ERP1, data, new byte[] { 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0x2D, 0x00 });
                Console.WriteLine("-> switch " + fields[0] + " " + fields[1]);
            }
        }
    }
}
