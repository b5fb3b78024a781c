/*
 * Drives IxneTo_master through a Wire pty pair and checks the ESP3 frames that reach the dongle
 * end. In a frame the data starts at offset 6: two function bytes, 07 FF, then the payload. For
 * device requests the destination ID comes right after 07 FF. Click feeds the schedule grid a
 * real-looking mouse click by calling Control's protected handlers through reflection. Wire.Silent
 * confirms that a job sent nothing more. Tests that change Settings.Default set the value back in
 * finally, because the settings are shared.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace IxneTo.Tests
{
    /// <summary>
    /// The jobs a user starts from the main window, read on the port.
    /// </summary>
    public class WindowTests
    {
        const uint Device = 0x0181A001;

        /// <summary>
        /// Bytes 6 and 7 are the function number, high byte first, as Wire.Answer lays them out.
        /// </summary>
        static byte[] Function(byte[] frame)
        {
            return frame.Skip(6).Take(2).ToArray();
        }

        /// <summary>
        /// Clicks the middle of a cell through the grid's own mouse handling, as a real click does,
        /// then lets the window run what the click handed on.
        /// </summary>
        static void Click(DataGridView grid, int column, int row, MouseButtons button = MouseButtons.Left)
        {
            // The rectangle is in the grid's client coordinates, which is what the mouse handlers
            // expect.
            Rectangle cell = grid.GetCellDisplayRectangle(column, row, false);
            MouseEventArgs e = new MouseEventArgs(button, 1, cell.X + cell.Width / 2, cell.Y + cell.Height / 2, 0);
            // Down, up, then click, the order of a real click. The grid needs all three to select
            // and act on a cell.
            foreach (string handler in new string[] { "OnMouseDown", "OnMouseUp", "OnMouseClick" })
                typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { e });
            Application.DoEvents();
        }

        [Fact]
        public void PortThatCannotBeOpenedIsLoggedAndTheNextOneOpens()
        {
            // A path with no device behind it, so opening the port fails at start.
            Properties.Settings.Default.portName = "/dev/ixneto-none";
            using (IxneTo_master master = new IxneTo_master())
            {
                master.Show();
                // The failure is logged with the port name rather than stopping the window.
                Assert.StartsWith("Impossible d'ouvrir le port /dev/ixneto-none : ", master.rtfLog.Text);
            }
            // Constructing a Wire asserts that its port opened, so an empty body is enough to show
            // the next port still opens.
            using (new Wire())
            {
            }
        }

        [Fact]
        public void SelectingADeviceAsksItsStatusOnce()
        {
            using (Wire wire = new Wire())
            {
                // The item added first does not end up at index 0 after the refresh. The selected
                // device is 0181A001.
                wire.Master.IxneToItems.Add(new IxneToItem(-60, "FEF00001", "", 0, 246, -1, -1));
                wire.Master.IxneToItems.Add(new IxneToItem(-60, "0181A001", "", 0, 210, -1, -1));
                wire.Master.RefreshIxneToItems();
                wire.Master.listBoxIxneToItems.SelectedIndex = 0;

                byte[] frame = wire.ReadFrame();
                // Function 0x0800, sent to the destination ID at bytes 10 to 13.
                Assert.Equal(new byte[] { 0x08, 0x00 }, Function(frame));
                Assert.Equal(new byte[] { 0x01, 0x81, 0xA0, 0x01 }, frame.Skip(10).Take(4));
                Assert.Equal(Device, wire.Master.selectedId);
                Assert.True(wire.Master.readAfterId);

                // Refreshing again keeps index 0 selected and sends nothing, so the status is
                // asked once per selection.
                wire.Master.RefreshIxneToItems();
                Assert.Equal(0, wire.Master.listBoxIxneToItems.SelectedIndex);
                Assert.True(wire.Silent());
            }
        }

        [Fact]
        public void DiscoverAllowsNewDevicesAndBroadcastsTheQuery()
        {
            using (Wire wire = new Wire())
            {
                wire.Master.buttonDiscover.PerformClick();

                Assert.True(wire.Master.allowDiscover);
                byte[] frame = wire.ReadFrame();
                // The query goes out with function 0x0004 and 07 FF, followed by three zero bytes
                // and four 0xFF bytes.
                Assert.Equal(new byte[] { 0x00, 0x04, 0x07, 0xFF, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF }, frame.Skip(6).Take(11));
            }
        }

        [Fact]
        public void SetClockSendsTodaysDateThenTimeToTheSelectedDevice()
        {
            using (Wire wire = new Wire())
            {
                wire.Master.selectedId = Device;
                // The time is taken just before the click. The date payload is the year minus
                // 2000, the month and the day.
                DateTime now = DateTime.Now;
                wire.Master.buttonSetClock.PerformClick();

                byte[] date = wire.ReadFrame();
                Assert.Equal(new byte[] { 0x08, 0x09, 0x07, 0xFF, (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, 0x01, 0x81, 0xA0, 0x01 }, date.Skip(6).Take(11));
                byte[] time = wire.ReadFrame();
                Assert.Equal(new byte[] { 0x08, 0x08 }, Function(time));
                // Byte 10 is the first payload byte, after the function and 07 FF, and holds the
                // hour.
                Assert.Equal(now.Hour, time[10]);
            }
        }

        [Fact]
        public void ChangingTheTabReadsItsDataFromTheSelectedDeviceOnly()
        {
            using (Wire wire = new Wire())
            {
                wire.Master.selectedId = Device;
                wire.Master.tabControl.SelectedTab = wire.Master.tabPage_schedule;
                byte[] frame = wire.ReadFrame();
                // Function 0x0811 with the destination ID directly after 07 FF, with no payload
                // before it.
                Assert.Equal(new byte[] { 0x08, 0x11, 0x07, 0xFF, 0x01, 0x81, 0xA0, 0x01 }, frame.Skip(6).Take(8));

                // selectedId 0 means no device, so switching tabs sends nothing.
                wire.Master.selectedId = 0;
                wire.Master.tabControl.SelectedTab = wire.Master.tabPage_pairs;
                Assert.True(wire.Silent());
            }
        }

        [Fact]
        public void ScheduleIsEditedByClicksThenSentOrRestored()
        {
            using (Wire wire = new Wire())
            {
                IxneTo_master master = wire.Master;
                DataGridView grid = master.dataGridViewSchedule;
                master.tabControl.SelectedTab = master.tabPage_schedule;
                master.selectedId = Device;
                for (int i = 0; i < 9; i++)
                    master.buttonNewSchedule.PerformClick();
                // Nine clicks give eight rows, so the ninth new schedule is refused.
                Assert.Equal(8, grid.Rows.Count);
                Assert.True(master.buttonSaveSchedule.Enabled);

                // Starting from 00:00, a right click steps back to 23:00. Two left clicks then
                // step to 00:00 and 01:00.
                Click(grid, 8, 0, MouseButtons.Right);
                Assert.Equal("23:00", grid.Rows[0].Cells[8].Value);
                Click(grid, 8, 0);
                Click(grid, 8, 0);
                Assert.Equal("01:00", grid.Rows[0].Cells[8].Value);
                Click(grid, 1, 0);
                Click(grid, 9, 0);
                Click(grid, 0, 1);
                // The click in column 11 of the last row removes that row, 8 → 7.
                Click(grid, 11, 7);
                Assert.Equal(7, grid.Rows.Count);
                Assert.Equal("C0410020" + string.Concat(Enumerable.Repeat("0040", 5)), master.scheduleHandle.newScheduleString);

                master.buttonSaveSchedule.PerformClick();
                byte[] frame = wire.ReadFrame();
                // Function 0x0812, 07 FF, then the schedule string's hex pairs as bytes, starting
                // C0 41 00 20.
                Assert.Equal(new byte[] { 0x08, 0x12, 0x07, 0xFF, 0xC0, 0x41, 0x00, 0x20, 0x00, 0x40 }, frame.Skip(6).Take(10));
                // The schedule string is 28 hex digits, 14 bytes. So it ends at offset 6 + 4 + 14
                // = 24, and the two bytes there are zero.
                Assert.Equal(new byte[2], frame.Skip(6 + 4 + 14).Take(2));
                // Sending disables Save until the schedule is edited again.
                Assert.False(master.buttonSaveSchedule.Enabled);

                // A new edit after sending makes the sent schedule restorable.
                Click(grid, 1, 0);
                Assert.True(master.buttonRestoreSchedule.Enabled);
                master.buttonRestoreSchedule.PerformClick();
                // Restore brings back the schedule as sent, with the 12-pixel-wide image in column
                // 1 and seven rows.
                Assert.Equal(12, ((Bitmap)grid.Rows[0].Cells[1].Value).Width);
                Assert.Equal(7, grid.Rows.Count);
            }
        }

        [Fact]
        public void ScheduleGoesAsTextWhenThePortIsNotADongle()
        {
            // Without a dongle the port gets ASCII text instead of an ESP3 frame.
            Properties.Settings.Default.EnOceanDongle = false;
            try
            {
                using (Wire wire = new Wire())
                {
                    wire.Master.tabControl.SelectedTab = wire.Master.tabPage_schedule;
                    wire.Master.buttonNewSchedule.PerformClick();
                    wire.Master.buttonSaveSchedule.PerformClick();
                    // The nine bytes are "/SS0040" followed by CR LF.
                    Assert.Equal("/SS0040\r\n", Encoding.ASCII.GetString(wire.Read(9)));
                }
            }
            finally
            {
                Properties.Settings.Default.EnOceanDongle = true;
            }
        }

        [Fact]
        public void BroadcastIsRefusedForAStatusRequest()
        {
            using (Wire wire = new Wire())
            {
                // Destination 0 with the last argument true, for a status request: nothing may be
                // sent.
                EnOcean_rpc.sendRPCCommand(0, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST, new byte[0], true);
                Assert.True(wire.Silent());
            }
        }
    }
}
