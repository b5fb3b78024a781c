/*
 * Stand-in, not part of IxneTo: the state of one IxneTo+ device of the device stand-in.
 */
using System;
using System.Collections.Generic;

namespace IxneTo.Stubs
{
    class Device
    {
        public uint Id;
        public uint Serial;
        public byte Buttons;
        public byte Rssi;
        public TimeSpan ClockOffset = TimeSpan.Zero;
        public byte State = 0;
        public byte[] Schedule = new byte[16];
        public byte[] Pairs = new byte[40];
        public byte DelayMode = 0;
        public ushort Delay = 60;
        public byte Repetition = 1;
        public ushort AliveDelay = 300;
        public ushort InitDelay = 10;
        public ushort Quota = 100;
        /// <summary>
        /// Stored events: number (0 off, 1 on, 2 unlocked, 3 locked), parameter and time.
        /// </summary>
        public List<Tuple<byte, byte, DateTime>> Events = new List<Tuple<byte, byte, DateTime>>();

        public DateTime Clock
        {
            get { return DateTime.Now + ClockOffset; }
            set { ClockOffset = value - DateTime.Now; }
        }

        public void AddEvent(byte number, byte parameter)
        {
            Events.Add(Tuple.Create(number, parameter, Clock));
        }

        /// <summary>
        /// The status answer, in the layout the program reads: hardware version, software
        /// revision and version, date and weekday, time, serial, voltages, events, state, quota.
        /// </summary>
        public byte[] Status()
        {
            DateTime clock = Clock;
            int today = Events.FindAll(e => e.Item3.Date == clock.Date).Count;
            byte[] status = { (byte)'B', 0x01, 0x02, 2, 5, (byte)(clock.Year - 2000), (byte)clock.Month, (byte)clock.Day,
                (byte)((int)clock.DayOfWeek == 0 ? 7 : (int)clock.DayOfWeek), (byte)clock.Hour, (byte)clock.Minute, (byte)clock.Second,
                0, 0, 0, 0, 12, 0x04, 0xE2, (byte)(Events.Count >> 8), (byte)Events.Count, (byte)today, State, (byte)(Quota >> 8), (byte)Quota };
            Put32(status, 12, Serial);
            return status;
        }

        public byte[] Info()
        {
            return new byte[] { DelayMode, (byte)(Delay >> 8), (byte)Delay, Repetition, (byte)(AliveDelay >> 8), (byte)AliveDelay,
                (byte)(InitDelay >> 8), (byte)InitDelay, (byte)(Quota >> 8), (byte)Quota };
        }

        /// <summary>
        /// One event of the log: number, parameter, its place in the log, the two voltages,
        /// then second, minute, hour, day, month and year.
        /// </summary>
        public byte[] Event(int index)
        {
            DateTime time = Events[index].Item3;
            byte[] data = { Events[index].Item1, Events[index].Item2, 0, 0, 0, 0, 0, 12, 0x04, 0xE2,
                (byte)time.Second, (byte)time.Minute, (byte)time.Hour, (byte)time.Day, (byte)time.Month, (byte)(time.Year - 2000) };
            Put32(data, 2, (uint)index + 1);
            return data;
        }

        public static void Put32(byte[] data, int offset, uint value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }
    }
}
