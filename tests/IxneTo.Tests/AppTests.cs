/*
 * Builds device answers with Wire.Answer and Wire.Frame and hands them to EnOcean_app.rcvProcess,
 * as the port's read loop does. It then checks what the IxneTo_master form shows, what is logged
 * and, through Wire, which frame is sent back. Status, schedule, info, pair and spool answers are
 * covered, as is a wall switch telegram.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace IxneTo.Tests
{
    /// <summary>
    /// Device answers handed to EnOcean_app.rcvProcess, as the port's read loop does.
    /// </summary>
    public class AppTests
    {
        /// <summary>
        /// The selected device in the status test, and the sender of every other answer except the
        /// second status.
        /// </summary>
        const uint Device = 0x0181A001;

        // Versions B, revision 258, 2.05; 13/12/2026 weekday 7; 14:05:09; serial 123456;
        // 12 V; 12.50 V; 300 events, 3 today; state 1; quota 100.
        static readonly byte[] Status = { (byte)'B', 0x01, 0x02, 2, 5, 26, 12, 13, 7, 14, 5, 9, 0x00, 0x01, 0xE2, 0x40,
            12, 0x04, 0xE2, 0x01, 0x2C, 3, 1, 0x00, 0x64 };

        [Fact]
        public void StatusAnswerFillsLabelsLogAndReadsTabInViewOnce()
        {
            using (Wire wire = new Wire())
            {
                IxneTo_master master = wire.Master;
                // With the schedule tab in view and readAfterId set, the status answer should be
                // followed by exactly one outgoing read frame.
                master.tabControl.SelectedTab = master.tabPage_schedule;
                master.selectedId = Device;
                master.readAfterId = true;

                // Serial bytes 00 01 E2 40 give 123456. Voltage bytes 04 E2 give 1250, shown as
                // 12.5V. Event count 01 2C gives 300.
                EnOcean_app.rcvProcess(Wire.Answer(Device, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST, Status));

                Assert.Equal("123456", master.label_sn.Text);
                Assert.Equal("13-12-2026-7", master.label_date.Text);
                Assert.Equal("14:05:09", master.label_time.Text);
                Assert.Equal("2.05", master.label_soft_version.Text);
                Assert.Equal("12.5V", master.label_InternalVoltage.Text);
                Assert.Equal("-64dBm", master.label_rssi.Text);
                Assert.Equal("Allumé", master.label_state.Text);
                Assert.Equal("100", master.label_quota.Text);
                Assert.True(master.groupBoxQuota.Enabled);
                // Date bytes 26, 12, 13 and weekday 7 become U13;12;2026;7. The first voltage
                // byte, 12, is logged as is beside 1250.
                string line = ":\tIIXNETO+;B;258;2.05\tU13;12;2026;7\tW14:05:09\tY123456\tV12;1250;-64\tM3;300\tO1\tQ100";
                Assert.EndsWith(line + "\n", master.rtfLog.Text);
                // The same line is appended to IxneTo.log under the user's application data
                // folder, ending with the platform newline instead of "\n".
                Assert.EndsWith(line + Environment.NewLine, File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxneTo", "IxneTo.log")));
                // Skipping sync, four header bytes and the header CRC leaves the data, whose first
                // four bytes are the function 0x0811 and manufacturer 07 FF.
                Assert.Equal(new byte[] { 0x08, 0x11, 0x07, 0xFF }, wire.ReadFrame().Skip(6).Take(4));

                // The status of a device not selected leaves the labels, and logs its own values.
                byte[] other = (byte[])Status.Clone();
                // Version byte 6 gives 2.06, and serial low byte 0x41 gives 0x0001E241 = 123457,
                // so this log line can be told from the first.
                other[4] = 6;
                other[15] = 0x41;
                EnOcean_app.rcvProcess(Wire.Answer(0x0181A002, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST, other));
                Assert.Equal("123456", master.label_sn.Text);
                Assert.EndsWith(":\tIIXNETO+;B;258;2.06\tU13;12;2026;7\tW14:05:09\tY123457\tV12;1250;-64\tM3;300\tO1\tQ100\n", master.rtfLog.Text);

                // A repeat status from the selected device must not send another frame, so the
                // follow-up read happens once.
                EnOcean_app.rcvProcess(Wire.Answer(Device, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST, Status));
                Assert.True(wire.Silent());
            }
        }

        [Fact]
        public void ScheduleAnswerFillsGridThatSavesBackTheSameString()
        {
            using (IxneTo_master master = new IxneTo_master())
            {
                // Row 0: enabled, Monday and Sunday, Verrouiller at 07:00. Row 1: Allumer at 23:00,
                // disabled. Row 2: Allumer and locked at 05:00. The other five: Eteindre at 00:00,
                // disabled, with the lock mark that Eteindre always shows.
                byte[] schedule = { 0xC1, 0xE7, 0x00, 0x57, 0x00, 0x65, 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20, 0, 0x20 };
                EnOcean_app.rcvProcess(Wire.Answer(Device, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_SCHEDULE, schedule));

                // Each schedule row takes two bytes, so the 16 bytes give eight rows.
                Assert.Equal(8, master.dataGridViewSchedule.Rows.Count);
                var row = master.dataGridViewSchedule.Rows[0].Cells;
                Assert.Equal("Verrouiller", row[0].Value);
                // Day cells hold bitmaps: width 12 marks a chosen day, width 1 an empty one, here
                // Monday and Sunday.
                Assert.Equal(new[] { 12, 1, 1, 1, 1, 1, 12 }, Enumerable.Range(1, 7).Select(i => ((Bitmap)row[i].Value).Width));
                Assert.Equal("07:00", row[8].Value);
                Assert.Equal("Allumer", master.dataGridViewSchedule.Rows[1].Cells[0].Value);
                Assert.Equal("23:00", master.dataGridViewSchedule.Rows[1].Cells[8].Value);

                master.scheduleHandle.saveSchedule();
                // Saving turns the grid back into the same 32 hex digits, which is also why the
                // save button ends up disabled.
                Assert.Equal("C1E700570065" + string.Concat(Enumerable.Repeat("0020", 5)), master.scheduleHandle.newScheduleString);
                Assert.False(master.buttonSaveSchedule.Enabled);
            }
        }

        [Fact]
        public void InfoAnswerShowsAndKeepsParameters()
        {
            using (IxneTo_master master = new IxneTo_master())
            {
                // Bytes 00 3C give 60 s, 01 2C give 300 s, 00 0A give 10 s and 00 64 give 100; the
                // single bytes 1 and 2 are shown as they are.
                byte[] info = { 1, 0x00, 0x3C, 2, 0x01, 0x2C, 0x00, 0x0A, 0x00, 0x64 };
                EnOcean_app.rcvProcess(Wire.Answer(Device, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_INFO, info));

                Assert.Equal(new[] { "1", "60 s", "2", "300 s", "10 s", "100" }, master.parametersManagerInstance.savedState);
                Assert.Equal("60 s", master.label_delay.Text);
            }
        }

        [Fact]
        public void PairAnswerListsTheUsedPlaces()
        {
            using (IxneTo_master master = new IxneTo_master())
            {
                // Ten places of four bytes each. All FF marks an empty place, and the place at
                // offset 36 is the last.
                byte[] pairs = new byte[40];
                new byte[] { 0xFE, 0xF0, 0x00, 0x01 }.CopyTo(pairs, 0);
                new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.CopyTo(pairs, 4);
                new byte[] { 0xFE, 0xF0, 0x00, 0x02 }.CopyTo(pairs, 36);
                master.readAfterId = true;
                // A write acknowledgement and the dongle's response to a command, read in the same
                // buffer as the answer, don't keep it from being handled.
                byte[] before = Wire.Answer(Device, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_PAIR, new byte[0])
                    .Concat(Wire.Frame((EnOceanPacketType)0x02, new byte[] { 0 }, new byte[0])).ToArray();
                EnOcean_app.rcvProcess(before.Concat(Wire.Answer(Device, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_PAIR, pairs)).ToArray());

                Assert.Equal(new[] { "FEF00001", "FEF00002" }, master.listBoxPairs.Items.Cast<string>());
                // Handling the pair answer clears readAfterId.
                Assert.False(master.readAfterId);
            }
        }

        [Fact]
        public void SpoolAnswerLogsTheEventByName()
        {
            using (IxneTo_master master = new IxneTo_master())
            {
                // Event 3, parameter 7, log place 00 00 01 00 = 256, voltages 12 and 04 E2, then
                // second 9, minute 5, hour 14, 13/12/2026.
                byte[] spool = { 3, 7, 0x00, 0x00, 0x01, 0x00, 0x00, 0x0C, 0x04, 0xE2, 9, 5, 14, 13, 12, 26 };
                EnOcean_app.rcvProcess(Wire.Answer(Device, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SPOOL, spool));

                Assert.EndsWith(":\tFVerrouillage;7\tM256\tU13/12/2026\tW14:05:09\tV12;1250\n", master.rtfLog.Text);
            }
        }

        [Fact]
        public void SwitchTelegramListsTheSwitchOnlyWhileDiscoveryIsAllowed()
        {
            using (IxneTo_master master = new IxneTo_master())
            {
                byte[] press = Wire.Frame(EnOceanPacketType.ENOCEAN_PACKET_TYPE_RADIO_ERP1,
                    new byte[] { 0xF6, 0x50, 0xFE, 0xF0, 0x00, 0x01, 0x30 }, new byte[] { 1, 0xFF, 0xFF, 0xFF, 0xFF, 0x2D, 0 });
                // While discovery is off, a switch press adds nothing to the list.
                EnOcean_app.rcvProcess(press);
                Assert.Empty(master.IxneToItems);

                master.allowDiscover = true;
                EnOcean_app.rcvProcess(press);
                IxneToItem item = Assert.Single(master.IxneToItems);
                Assert.Equal("FEF00001", item.id);
                Assert.Equal("Interrupteur [B ON]", item.description);
                // The optional data's dBm byte, 0x2D, gives -45.
                Assert.Equal(-45, item.rssi);

                // The emptied list is saved, so the switch found here does not stay in the saved
                // list.
                master.IxneToItems.Clear();
                master.SaveIxneToToFile();
            }
        }
    }
}
