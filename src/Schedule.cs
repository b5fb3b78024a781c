/*
 * Keeps a grid of up to eight schedule rows in step with a compact hex string, one four-digit word
 * per row, and sends that string to the device. restore_schedule decodes the stored config string
 * into rows through add_schedule_item. newSchedule and modifyCell change rows and then call
 * saveSchedule, which re-encodes every row into newScheduleString and turns the save and restore
 * buttons on only when it differs from the config. sendSchedule transmits newScheduleString as a
 * serial command or an EnOcean RPC and makes it the new config, while scheduleFormatCell sets the
 * action colour and lock cell look for both decoding and clicking. Each word holds enable in bit
 * 15, seven day bits in bits 14 to 8, the action in bits 7 and 6, lock in bit 5 and the hour in
 * bits 4 to 0.
 */
using System;
using System.Windows.Forms;
using System.Drawing;


namespace IxneTo
{
    public class Schedule
    {
        /// <summary>
        /// Owning form whose grid, buttons, config and device helpers every method here reads and
        /// writes; it is set once in the constructor.
        /// </summary>
        private IxneTo_master IxneToMasterInstance;
        /// <summary>
        /// Encoded grid as four uppercase hex digits per row, in row order; saveSchedule rebuilds
        /// it, restore_schedule loads it from the config and sendSchedule sends it as it is.
        /// </summary>
        public string newScheduleString = "";

        public Schedule(IxneTo_master IxneToMasterRef)
        {
            IxneToMasterInstance = IxneToMasterRef;
        }



        /// <summary>
        /// Expects the cells of one row, with the action text in column 0 and the lock image in
        /// column 10. Only Allumer gets a blank, white lock cell that the user can toggle. Eteindre
        /// shows checkmark_gray, and the two lock actions show the gray image on gray, so a change
        /// of action discards any lock chosen before. Action text that matches no case leaves the
        /// row's cells as they are.
        /// </summary>
        public void scheduleFormatCell(DataGridViewCellCollection cell)
        {
            switch (cell[0].Value.ToString())
            {
                case ("Allumer"):
                    cell[0].Style.ForeColor = Color.FromName("Green");
                    cell[10].Style.BackColor = Color.FromName("White");
                    cell[10].Value = Properties.Resources.blank;
                    break;
                case ("Eteindre"):
                    cell[0].Style.ForeColor = Color.FromName("Blue");
                    cell[10].Value = Properties.Resources.checkmark_gray;
                    cell[10].Style.BackColor = Color.FromName("White");
                    break;
                case ("Déverrouiller"):
                    cell[0].Style.ForeColor = Color.FromName("Purple");
                    cell[10].Style.BackColor = Color.FromName("Gray");
                    cell[10].Value = Properties.Resources.gray;
                    break;
                case ("Verrouiller"):
                    cell[0].Style.ForeColor = Color.FromName("Red");
                    cell[10].Style.BackColor = Color.FromName("Gray");
                    cell[10].Value = Properties.Resources.gray;
                    break;
            }
            //Reapply last cell style for visual correctness.
            IxneToMasterInstance.dataGridViewSchedule.DefaultCellStyle.SelectionBackColor = Color.FromName("White");
            IxneToMasterInstance.dataGridViewSchedule.DefaultCellStyle.SelectionForeColor = cell[0].Style.ForeColor;
        }

        public void newSchedule()
        {
            // Caps the grid at eight rows; once it holds eight, a call does nothing.
            if (IxneToMasterInstance.dataGridViewSchedule.Rows.Count < 8)
            {
                // The new row defaults to Allumer at 00:00 with every day, enable and lock image
                // blank, which encodes as 0x0040, written as "0040".
                int rowIndex = IxneToMasterInstance.dataGridViewSchedule.Rows.Add();
                DataGridViewRow row = IxneToMasterInstance.dataGridViewSchedule.Rows[rowIndex];
                row.Cells[0].Value = "Allumer";
                row.Cells[0].Style.ForeColor = Color.FromName("Green");
                row.Cells[8].Value = "00:00";
                for (ushort i = 1; i <= 7; i++)
                {
                    row.Cells[i].Value = Properties.Resources.blank;
                }
                row.Cells[9].Value = Properties.Resources.blank;
                row.Cells[10].Value = Properties.Resources.blank;
                // Re-encodes at once so newScheduleString again holds one word per row, since
                // modifyCell reads that string by row index.
                saveSchedule();
            }
        }

        /// <summary>
        /// Builds newScheduleString from every row in order, then compares it with the stored
        /// config string to set the buttons; with nothing changed, both end up disabled.
        /// </summary>
        public void saveSchedule()
        {
            newScheduleString = "";
            // Example: an enabled Allumer row at 07:00 with columns 1 and 7 checked and no lock
            // gives 0x8000 | 0x4000 | 0x0100 | 0x0040 | 7 = 0xC147, appended as "C147". The hour
            // comes from the first two characters of column 8 and fits the low five bits because
            // it stays within 0 to 23.
            for (int k = 0; k < IxneToMasterInstance.dataGridViewSchedule.Rows.Count; k++)
            {
                ushort value = 0;
                String type = IxneToMasterInstance.dataGridViewSchedule.Rows[k].Cells[0].Value.ToString();
                // The action goes in bits 7 and 6: Allumer is 01, Eteindre 00, Déverrouiller 10
                // and Verrouiller 11. Any other text leaves both bits at 00.
                switch (type)
                {
                    case "Allumer":
                        value |= 0x0040;
                        break;
                    case "Eteindre":
                        value |= 0x0000;
                        break;
                    case "Verrouiller":
                        value |= 0x00C0;
                        break;
                    case "Déverrouiller":
                        value |= 0x0080;
                        break;
                }
                // Column i maps to bit 15 minus i, so column 1 sets 0x4000 and column 7 sets
                // 0x0100. An image one pixel wide counts as unchecked and any other width as
                // checked.
                for (ushort i = 1; i <= 7; i++)
                {
                    ushort dayBit = 0x8000;
                    dayBit >>= i;
                    if (((System.Drawing.Bitmap)IxneToMasterInstance.dataGridViewSchedule.Rows[k].Cells[i].Value).Width != 1)
                    {
                        value |= dayBit;
                    }
                }
                //enable
                if (((System.Drawing.Bitmap)IxneToMasterInstance.dataGridViewSchedule.Rows[k].Cells[9].Value).Width != 1)
                {
                    value |= 0x8000;
                }
                //lock
                if (IxneToMasterInstance.dataGridViewSchedule.Rows[k].Cells[10].Value != null)
                {
                    if (((System.Drawing.Bitmap)IxneToMasterInstance.dataGridViewSchedule.Rows[k].Cells[10].Value).Width != 1)
                    {
                        value |= 0x0020;
                    }
                }
                //time
                value |= ushort.Parse(IxneToMasterInstance.dataGridViewSchedule.Rows[k].Cells[8].Value.ToString().Substring(0, 2));

                //add to schedule
                newScheduleString += value.ToString("X").PadLeft(4, '0');
            }
            //Conditional to auto-enable save + restore buttons
            if (newScheduleString != IxneToMasterInstance.config.scheduleString)
            {
                // Both buttons follow whether the grid differs from the stored config, so undoing
                // a change by hand turns them off again.
                IxneToMasterInstance.buttonSaveSchedule.Enabled = true;
                IxneToMasterInstance.buttonRestoreSchedule.Enabled = true;
            }
            else
            {
                IxneToMasterInstance.buttonSaveSchedule.Enabled = false;
                IxneToMasterInstance.buttonRestoreSchedule.Enabled = false;
            }
            // Clears the selection so that no cell keeps showing the selection colours set by
            // scheduleFormatCell or modifyCell.
            IxneToMasterInstance.dataGridViewSchedule.ClearSelection();
        }

        /// <summary>
        /// Appends one row decoded from a word, the reverse of saveSchedule's encoding. The new row
        /// is always the last, so every cell is reached through Rows.Count - 1.
        /// </summary>
        public void add_schedule_item(ushort scheduleItem)
        {
            IxneToMasterInstance.dataGridViewSchedule.Rows.Add();
            DataGridViewCellCollection cell = IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells;

            //action
            int actionValue = (scheduleItem & 0x00c0) >> 6;
            // Example: 0xC147 & 0x00C0 gives 0x40, and shifting by 6 gives 1, so the row becomes
            // Allumer.
            switch (actionValue)
            {
                case 0:
                    cell[0].Value = "Eteindre";
                    cell[0].Style.ForeColor = Color.FromName("Blue");
                    break;
                case 1:
                    cell[0].Value = "Allumer";
                    cell[0].Style.ForeColor = Color.FromName("Green");
                    break;
                case 2:
                    cell[0].Value = "Déverrouiller";
                    cell[0].Style.ForeColor = Color.FromName("Blue");
                    break;
                case 3:
                    cell[0].Value = "Verrouiller";
                    cell[0].Style.ForeColor = Color.FromName("Red");
                    break;
            }
            //days
            if ((scheduleItem & 0x4000) != 0)
            {
                // Bits 14 down to 8 fill columns 1 to 7 in that order, with a checkmark when the
                // bit is set and blank when it isn't.
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[1].Value = Properties.Resources.checkmark;
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[1].Value = Properties.Resources.blank;
            }
            if ((scheduleItem & 0x2000) != 0)
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[2].Value = Properties.Resources.checkmark;
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[2].Value = Properties.Resources.blank;
            }
            if ((scheduleItem & 0x1000) != 0)
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[3].Value = Properties.Resources.checkmark;
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[3].Value = Properties.Resources.blank;
            }
            if ((scheduleItem & 0x0800) != 0)
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[4].Value = Properties.Resources.checkmark;
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[4].Value = Properties.Resources.blank;
            }
            if ((scheduleItem & 0x0400) != 0)
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[5].Value = Properties.Resources.checkmark;
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[5].Value = Properties.Resources.blank;
            }
            if ((scheduleItem & 0x0200) != 0)
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[6].Value = Properties.Resources.checkmark;
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[6].Value = Properties.Resources.blank;
            }
            if ((scheduleItem & 0x0100) != 0)
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[7].Value = Properties.Resources.checkmark;
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[7].Value = Properties.Resources.blank;
            }
            //time
            if ((scheduleItem & 0x001F) > 23)
            {
                // The low five bits can hold 24 to 31, which are not hours; such rows show 00:00,
                // so a later save writes hour 0 for them.
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[8].Value = "00:00";
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[8].Value = (scheduleItem & 0x001F).ToString().PadLeft(2, '0') + ":00";
            }
            //enable
            if ((scheduleItem & 0x8000) != 0)
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[9].Value = Properties.Resources.checkmark;
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[9].Value = Properties.Resources.blank;
            }
            //lock
            if ((scheduleItem & 0x0020) != 0)
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[10].Value = Properties.Resources.checkmark;
            }
            else
            {
                IxneToMasterInstance.dataGridViewSchedule.Rows[IxneToMasterInstance.dataGridViewSchedule.Rows.Count - 1].Cells[10].Value = Properties.Resources.blank;
            }
            // Runs last so the action colour and the lock cell look are set from the decoded
            // action, replacing the values set above; an Allumer row then takes its decoded lock
            // back, since that is the one action whose lock is a choice.
            scheduleFormatCell(cell);
            if (actionValue == 1 && (scheduleItem & 0x0020) != 0)
            {
                cell[10].Value = Properties.Resources.checkmark;
            }
        }

        /// <summary>
        /// Replaces every row with rows decoded from the config string and makes the pending string
        /// equal to it, which is why both buttons go off.
        /// </summary>
        public void restore_schedule()
        {
            string scheduleString;
            scheduleString = IxneToMasterInstance.config.scheduleString;
            newScheduleString = IxneToMasterInstance.config.scheduleString;
            //Disable save button to not save the same schedule.
            IxneToMasterInstance.buttonSaveSchedule.Enabled = false;
            IxneToMasterInstance.buttonRestoreSchedule.Enabled = false;
            IxneToMasterInstance.dataGridViewSchedule.Rows.Clear();
            // Consumes four hex digits per pass. The length must be a multiple of four and every
            // chunk must be valid hex; otherwise Substring or Convert.ToUInt16 throws partway and
            // only the rows added so far remain. An empty config gives an empty grid.
            while (scheduleString.Length != 0)
            {
                ushort scheduleItem;

                scheduleItem = Convert.ToUInt16(scheduleString.Substring(0, 4), 16);

                add_schedule_item(scheduleItem);
                scheduleString = scheduleString.Substring(4, scheduleString.Length - 4);
            }
            IxneToMasterInstance.dataGridViewSchedule.ClearSelection();
        }

        /// <summary>
        /// Stores the pending string as the config once it is sent, so later saves compare against
        /// what was sent.
        /// </summary>
        public void sendSchedule()
        {
            // Without the dongle, the hex text goes out as a "/SS" command line. With it, the same
            // text becomes a byte array sent through a write-schedule RPC to the id returned by
            // checkId.
            if (IxneToMasterInstance.EnOceanDongle == false)
            {
                Util.SendCommand("/SS" + newScheduleString + "\r\n", false);
            }
            else
            {
                byte[] SetSchedule;
                uint id = 0;


                // Returns with nothing sent when no device id is available, leaving the config
                // string and the buttons as they were.
                if (!IxneToMasterInstance.checkId(ref id, true))
                    return;
                SetSchedule = Util.HexStringToByteArray(newScheduleString, 16);
                EnOcean_rpc.sendRPCCommand(id, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_SCHEDULE, SetSchedule, false);
            }

            // Reached only after either path has sent, so the next saveSchedule compares against
            // this string and keeps the buttons off until the grid changes.
            IxneToMasterInstance.config.scheduleString = newScheduleString;
            //Disable Save Button
            IxneToMasterInstance.buttonSaveSchedule.Enabled = false;
            IxneToMasterInstance.buttonRestoreSchedule.Enabled = false;
        }

        /// <summary>
        /// Handles a mouse click on one grid cell: it changes that cell according to its column,
        /// then re-encodes the whole grid through saveSchedule.
        /// </summary>
        public void modifyCell(DataGridViewCellMouseEventArgs e)
        {
            // Row index -1 is the column header row, which holds no schedule cell.
            if (e.RowIndex == -1)
                return;
            // Keeps the time column read-only, so its value changes only through the click cycle
            // below and never through typed text.
            IxneToMasterInstance.dataGridViewSchedule.Columns[8].ReadOnly = true;
            //Set selection color to current selected cell
            IxneToMasterInstance.dataGridViewSchedule.DefaultCellStyle.SelectionBackColor = Color.FromName("White");
            IxneToMasterInstance.dataGridViewSchedule.DefaultCellStyle.SelectionForeColor = Color.FromName("Black");
            ushort scheduleItem = Convert.ToUInt16(newScheduleString.Substring(e.RowIndex * 4, 4), 16);

            DataGridViewCellCollection row = IxneToMasterInstance.dataGridViewSchedule.Rows[e.RowIndex].Cells;

            // Each click moves the action one step: Allumer, Eteindre, Verrouiller, Déverrouiller
            // and back to Allumer, and any unknown text becomes Allumer. scheduleFormatCell then
            // resets the lock cell to match the new action.
            if (e.ColumnIndex == 0)
            {
                //Action
                switch (row[0].Value.ToString())
                {
                    case ("Allumer"):
                        row[0].Value = "Eteindre";
                        break;

                    case ("Eteindre"):
                        row[0].Value = "Verrouiller";
                        break;

                    case ("Verrouiller"):
                        row[0].Value = "Déverrouiller";
                        break;

                    case ("Déverrouiller"):
                    default:
                        row[0].Value = "Allumer";
                        break;
                }
                scheduleFormatCell(row);
            }
            else if (e.ColumnIndex == 8)
            {
                //Time
                ushort time = ushort.Parse(row[e.ColumnIndex].Value.ToString().Substring(0, 2));
                // A left click adds an hour and a right click removes one, wrapping within 0 to
                // 23. So 23:00 goes to 00:00 on a left click, and 00:00 goes to 23:00 on a right
                // click. Other buttons rewrite the same hour.
                if (e.Button == MouseButtons.Left)
                {
                    time++;
                    if (time > 23)
                    {
                        time = 0;
                    }
                }
                else if (e.Button == MouseButtons.Right)
                {
                    if (time == 0)
                    {
                        time = 23;
                    }
                    else
                    {
                        time--;
                    }
                }
                row[e.ColumnIndex].Style.ForeColor = Color.FromName("Black");
                row[e.ColumnIndex].Value = time.ToString().PadLeft(2, '0') + ":00";
            }
            else if (e.ColumnIndex >= 1 && e.ColumnIndex <= 7 || e.ColumnIndex == 9)
            {
                //Day Schedule + enable LEDs
                if (((System.Drawing.Bitmap)row[e.ColumnIndex].Value).Width == 1)
                {
                    // Toggles between checkmark and blank using the same one-pixel-wide test as
                    // saveSchedule, for the day columns 1 to 7 and the enable column 9.
                    row[e.ColumnIndex].Value = Properties.Resources.checkmark;
                }
                else
                {
                    row[e.ColumnIndex].Value = Properties.Resources.blank;
                }
            }
            else if (e.ColumnIndex == 10)
            {
                //Lock
                switch (row[0].Value.ToString())
                {
                    // Only an Allumer row toggles its lock. Eteindre forces checkmark_gray and the
                    // two lock actions force the gray image, so a click on those rows just
                    // restores the fixed look.
                    case ("Allumer"):
                        if (((System.Drawing.Bitmap)row[e.ColumnIndex].Value).Width == 1)
                        {
                            row[e.ColumnIndex].Value = Properties.Resources.checkmark;
                        }
                        else
                        {
                            row[e.ColumnIndex].Value = Properties.Resources.blank;
                        }
                        IxneToMasterInstance.dataGridViewSchedule.DefaultCellStyle.SelectionBackColor = Color.FromName("White");
                        break;
                    case ("Eteindre"):
                        row[10].Value = Properties.Resources.checkmark_gray;
                        IxneToMasterInstance.dataGridViewSchedule.DefaultCellStyle.SelectionBackColor = Color.FromName("White");
                        break;
                    case ("Déverrouiller"):
                    case ("Verrouiller"):
                        IxneToMasterInstance.dataGridViewSchedule.DefaultCellStyle.SelectionBackColor = Color.FromName("Gray");
                        row[10].Style.BackColor = Color.FromName("Gray");
                        row[10].Value = Properties.Resources.gray;
                        break;
                }
            }
            else if (e.ColumnIndex == 11)
            {
                //removeScheduleItem
                IxneToMasterInstance.dataGridViewSchedule.Rows.RemoveAt(e.RowIndex);
            }
            // Runs after every click below the header, including clicks in columns with no case
            // above. After a row is removed, later rows shift up and this rebuild makes each word
            // match its row again.
            saveSchedule();
        }
    }
}
