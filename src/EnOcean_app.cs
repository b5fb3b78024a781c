/*
 * Feeds each received byte to EnOcean_driver and, whenever the driver reports a complete frame,
 * acts on its packet type. Radio ERP1 telegrams go through the RPS parser and are merged into the
 * master's IxneToItems list. Remote management frames are parsed for a function number, and their
 * payload is read at fixed offsets to fill the master form's labels, device list, settings,
 * schedule and log. All of this reaches the form through a static IxneTo_master reference that the
 * constructor sets, so rcvProcess needs an instance to have been built first. The two set methods
 * work the other way: each packs three fields of the local clock and sends them to one device ID
 * as an RPC command.
 */
using System.Linq;

namespace IxneTo
{
    class EnOcean_app
    {
        /// <summary>
        /// Static, so it is shared by every EnOcean_app and by the static methods. Each
        /// construction replaces the reference, and the last master passed in is the one that gets
        /// all updates.
        /// </summary>
        static IxneTo_master IxneToMasterInstance;

        /// <summary>
        /// Passed to Util.ModifyButtonDescription when a status frame rewrites a product's
        /// description, so that frame is handled with this RORG rather than one parsed from the
        /// frame.
        /// </summary>
        public const int IXNETO_RORG = 0xD2;
        public const int SWITCH_RORG = 0xF6;

        /// <summary>
        /// The only place the static master reference is assigned. rcvProcess dereferences that
        /// reference for any frame it accepts.
        /// </summary>
        public EnOcean_app(IxneTo_master IxneToMasterRef)
        {
            IxneToMasterInstance = IxneToMasterRef;
        }

        /// <summary>
        /// Sends three bytes: the year as an offset from 2000, then the month and the day. Only
        /// years 2000 to 2255 fit the first byte as a plain offset.
        /// </summary>
        public static void setEnOceanDate(uint id)
        {
            // Reads the clock apart from setEnOceanTime, so sending date and time is two commands
            // built from two separate readings.
            System.DateTime now = System.DateTime.Now;

            byte[] data = { (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day };

            EnOcean_rpc.sendRPCCommand(id, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SET_DATE, data, false);
        }
        /// <summary>
        /// Sends the hour in 24-hour form (0 to 23), then the minute and the second, each as one
        /// byte.
        /// </summary>
        public static void setEnOceanTime(uint id)
        {
            System.DateTime now = System.DateTime.Now;

            byte[] data = { (byte)now.Hour, (byte)now.Minute, (byte)now.Second };

            EnOcean_rpc.sendRPCCommand(id, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SET_CLOCK, data, false);
        }

        /// <summary>
        /// Bytes are fed to the driver one at a time, and a frame is handled only when the driver
        /// reports it complete. Each branch ends with the current frame, and the rest of this
        /// buffer is handled after it.
        /// </summary>
        public static void rcvProcess(byte[] byte_read)
        {
            for (int j = 0; j < byte_read.Length; j++)
            {
                // Every byte is echoed to the console as two upper-case hex digits and a space,
                // before the driver sees it, including bytes of frames that are later dropped.
                System.Console.Write("{0:X2} ", byte_read[j]);
                // The driver keeps the partial frame between calls, even between calls to
                // rcvProcess. The getters used below read the frame this byte completed.
                if (EnOcean_driver.enoceanCommandRcv(byte_read[j]))
                {
                    // rssi and sourceId are reset for each frame, and the parsers fill them
                    // through ref.
                    int rssi = 0;
                    EnOceanPacketType type = EnOcean_driver.getPacketType();
                    uint sourceId = 0;
                    switch (type)
                    {
                        case EnOceanPacketType.ENOCEAN_PACKET_TYPE_RADIO_ERP1:   /* ENOCEAN_PACKET_TYPE_RADIO_ERP1 */

                            // In each of these -1 means the parser did not report the value, and
                            // the button text below checks for that.
                            int rorg = 0;
                            int input = -1;
                            int state = -1;
                            int secondAction = -1;
                            System.Console.WriteLine("ENOCEAN_PACKET_TYPE_RADIO_ERP1");

                            // A frame the RPS parser rejects ends here, before any list or UI
                            // update.
                            if (!EnOcean_rps.EnOceanAppRPSProcess(EnOcean_driver.getRawData(), EnOcean_driver.getRawOptionalData(),  ref rssi, ref sourceId, ref rorg, ref input, ref state, ref secondAction))
                            {
                                break;
                            }
                            // The ID is formatted as eight upper-case hex digits, for example
                            // 0x1A2B3C becomes "001A2B3C". This string is the key matched against
                            // the list and the value stored if the device is added.
                            var newItem = new IxneToItem(rssi, sourceId.ToString("X8"), "", 0, rorg, -1, -1);
                            // Devices are matched only by this ID string, and the first match is
                            // used.
                            var item = IxneToMasterInstance.IxneToItems.FirstOrDefault(x => x.id == newItem.id);
                            // An unknown device starts from an empty description, which
                            // ModifyButtonDescription then combines with the button text.
                            var containedDescription = item == null ? "" : item.description;
                            // The button text is built only when all three parsed values are
                            // known. For example, input 1 with state 1 gives "B ON", and input 0
                            // with state 0 gives "A OFF".
                            var containedButton = (input == -1 || state == -1 || secondAction == -1) ? "" : ((input == 1) ? "B" : "A")
                                     + " " + ((state == 1) ? "ON" : "OFF");
                            /* if we got the state, update the description to show the last requested button state */
                            var description = Util.ModifyButtonDescription(containedDescription, containedButton, rorg);

                            // These values are set on the new item even when it is thrown away.
                            // For a known device only state is copied over, and its stored input
                            // and rorg stay as they were.
                            newItem.input = input;
                            newItem.state = state;
                            /* id is already in the list, only update vital data */
                            if (item == null)
                            {
                                // With discovery off, frames from unknown devices change nothing
                                // in the list, but the list is still refreshed below.
                                if (IxneToMasterInstance.allowDiscover)
                                {
                                    newItem.description = description;
                                    IxneToMasterInstance.IxneToItems.Add(newItem);
                                    // The list is written to file only when a device is added.
                                    // Updates to known devices in this branch are not saved here.
                                    IxneToMasterInstance.SaveIxneToToFile();
                                }
                            }
                            else
                            {
                                item.rssi = rssi;
                                item.description = description;
                                // Any frame from a known device marks it enabled again.
                                item.enabled = true;
                                item.state = state;
                                item.lastReceived = System.DateTime.Now;
                            }
                            // Refreshed on every frame the RPS parser accepts, whether or not the
                            // list changed.
                            IxneToMasterInstance.RefreshIxneToItems();
                            break;

                        case EnOceanPacketType.ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND: /* ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND */
                            // If the parser leaves this at UNKNOWN, the frame goes to the default
                            // case and is ignored.
                            EnOceanFunctionNumber funcNumber = EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_UNKNOWN;
                            // Its return value is not read. Only the function number it writes
                            // decides which branch handles the frame.
                            EnOcean_rmcc.EnOceanAppRmccProcess(EnOcean_driver.getRawData(), EnOcean_driver.getRawOptionalData(), ref rssi, ref sourceId, ref funcNumber);
                            // Every offset below indexes this array. The status, ID, info, spool
                            // and discovery branches check its length first.
                            byte[] data = Util.ShiftElements(EnOcean_driver.getRawData(), 4);

                            switch(funcNumber)
                            {
                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST:
                                    /* Read status */
                                    System.Console.WriteLine("ENOCEAN_FUNCTION_NUMBER_ST");
                                    // 25 bytes are needed because the last field read is the
                                    // 16-bit quota at offsets 23 and 24.
                                    if (data == null || data.Length < 25)
                                    {
                                        break;
                                    }
                                    // Kept as an int for showIxneToState and the product's state,
                                    // where the value 0xFF also sets locked.
                                    int productState = data[22];
                                    // Bytes 12 to 15 are read as one machine-order uint, passed
                                    // through SwapBytes32, and shown in decimal.
                                    string sn = Util.SwapBytes32(System.BitConverter.ToUInt32(data, 12)).ToString();
                                    // Bytes from offset 5 become a date string, and byte 8 is
                                    // added after a dash. The log below turns the dashes into
                                    // semicolons.
                                    string date = Util.ConvertDateBytesToDateString(data, 5) + "-" + data[8].ToString();
                                    // Byte 3 is the major number and byte 4 is padded to two
                                    // digits, so 3 and 7 show as "3.07".
                                    string softVersion = data[3] + "." + data[4].ToString("D2");
                                    // The hardware version is byte 0 read as a character, not as a
                                    // number.
                                    string hardVersion = System.Convert.ToChar(data[0]).ToString();
                                    string eventToday = data[21].ToString();
                                    // The 16-bit total is at offsets 19 and 20, just before the
                                    // one-byte state at 22.
                                    string totalEvents = Util.SwapBytes16(System.BitConverter.ToUInt16(data, 19)).ToString();
                                    string time = Util.ConvertDateBytesToTimeString(data, 9);

                                    // The detail labels are overwritten only for the currently
                                    // selected device. The log line below is made from this
                                    // frame's own values, whichever device sent it.
                                    if(IxneToMasterInstance.selectedId == sourceId)
                                    {   
                                        // The text "IxneTo+" is fixed here and does not come from
                                        // the frame.
                                        IxneToMasterInstance.label_sn.Text = sn;
                                        IxneToMasterInstance.label_product.Text = "IxneTo+";
                                        IxneToMasterInstance.label_date.Text = date;
                                        IxneToMasterInstance.label_soft_version.Text = softVersion;
                                        IxneToMasterInstance.label_hard_version.Text = hardVersion;
                                        IxneToMasterInstance.label_event_today.Text = eventToday;
                                        IxneToMasterInstance.label_total_events.Text = totalEvents;
                                        IxneToMasterInstance.label_chipID.Text = sourceId.ToString("X8");
                                        IxneToMasterInstance.label_rssi.Text = rssi.ToString() + "dBm";
                                        IxneToMasterInstance.label_time.Text = time;
                                        IxneToMasterInstance.showIxneToState(productState);
                                        // Byte 16 is shown as whole volts.
                                        IxneToMasterInstance.label_sysaro_voltage.Text = data[16] + "V";
                                        // The 16-bit value is in hundredths of a volt, so 330 is
                                        // shown as "3.3V". The log line writes the raw 330.
                                        IxneToMasterInstance.label_InternalVoltage.Text = (Util.SwapBytes16(System.BitConverter.ToUInt16(data, 17)) / 100f) + "V";
                                        string quota = Util.SwapBytes16(System.BitConverter.ToUInt16(data, 23)).ToString();
                                        IxneToMasterInstance.showRemainingQuota(quota);
                                        // A status answer from the selected device clears the
                                        // retry count, and the quota, security and pairs controls
                                        // are enabled after that.
                                        IxneToMasterInstance.idRequestRetry = 0;
                                        IxneToMasterInstance.groupBoxQuota.Enabled = true;
                                        IxneToMasterInstance.groupBoxSecurity.Enabled = true;
                                        IxneToMasterInstance.label_quota.Enabled = true;
                                        IxneToMasterInstance.labelQuotaDesc.Enabled = true;

                                        Util.SetTabPageControlsEnabled(IxneToMasterInstance.tabPage_pairs, true);
                                    }
                                    // The product is looked up again by ID so the list stays up to
                                    // date whether or not the device is selected.
                                    var product = IxneToMasterInstance.IxneToItems.FirstOrDefault(x => x.id == sourceId.ToString("X8"));
                                    var productContainedDescription = product == null ? "" : product.description;
                                    // Empty button text is passed, because a status frame carries
                                    // no button press.
                                    string productDescription = Util.ModifyButtonDescription(productContainedDescription, "", IXNETO_RORG);
                                    if(product != null)
                                    {
                                        product.description = productDescription;
                                        product.rssi = rssi;
                                        product.lastReceived = System.DateTime.Now;
                                        product.state = productState;
                                        // A state of 0xFF marks the product locked, and any other
                                        // state unlocks it.
                                        product.locked = productState == 0xFF;
                                        product.enabled = true;

                                        // Refreshed only when the sender is already in the list.
                                        // Status frames from unknown devices never add one.
                                        IxneToMasterInstance.RefreshIxneToItems();
                                    }

                                    // Tab-separated groups, each starting with a letter (I, U, W,
                                    // Y, V, M, O, Q) and with semicolons inside a group. The
                                    // 16-bit field at offsets 1 and 2 shows up only here.
                                    var logString = "\tI" + "IXNETO+" + ";"
                                                    + hardVersion + ";"
                                                    + Util.SwapBytes16(System.BitConverter.ToUInt16(data, 1)) + ";"
                                                    + softVersion + "\tU"
                                                    + date.Replace("-", ";") + "\tW"
                                                    + time + "\tY"
                                                    + sn + "\tV"
                                                    + data[16] + ";"
                                                    + Util.SwapBytes16(System.BitConverter.ToUInt16(data, 17)) + ";"
                                                    + rssi + "\tM"
                                                    + eventToday + ";"
                                                    + totalEvents + "\tO"
                                                    + data[22] + "\tQ"
                                                    + Util.SwapBytes16(System.BitConverter.ToUInt16(data, 23));

                                    // The same line, with an HH:mm:ss prefix, goes to the
                                    // on-screen log (with a newline) and to the log file (without
                                    // one).
                                    IxneToMasterInstance.rtfLog.AppendText(System.DateTime.Now.ToString("HH:mm:ss") + ":" + logString + "\n");
                                    IxneToMasterInstance.logAddToFile(System.DateTime.Now.ToString("HH:mm:ss") + ":" + logString);
                                    IxneToMasterInstance.b_rcv_log = true;
                                    // readAfterId works only once: it is cleared before
                                    // tabSelectiveRefresh runs, so the next status frame does not
                                    // trigger the refresh again.
                                    if (IxneToMasterInstance.readAfterId)
                                    {
                                        IxneToMasterInstance.readAfterId = false;
                                        IxneToMasterInstance.tabSelectiveRefresh(sourceId);
                                    }
                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ID:
                                    /* Read ID */
                                    System.Console.WriteLine("ENOCEAN_FUNCTION_NUMBER_ID");
                                    // 16 bytes cover the serial number at offsets 12 to 15, the
                                    // only field read here.
                                    if (data == null || data.Length < 16)
                                    {
                                        break;
                                    }
                                    var serialNumber = Util.SwapBytes32(System.BitConverter.ToUInt32(data, 12));
                                    // An ID answer from a device not in the list is dropped, and
                                    // no item is created.
                                    var answeringProduct = IxneToMasterInstance.IxneToItems.FirstOrDefault(x => x.id == sourceId.ToString("X8"));
                                    if(answeringProduct != null)
                                    {
                                        answeringProduct.serialNumber = serialNumber;
                                        answeringProduct.lastReceived = System.DateTime.Now;
                                        answeringProduct.rssi = rssi;

                                        IxneToMasterInstance.RefreshIxneToItems();
                                    }
                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_DESCRIPTION:
                                    /* Read description */
                                    System.Console.WriteLine("ENOCEAN_FUNCTION_NUMBER_READ_DESCRIPTION");
                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_PAIR:
                                    /* Read pair */
                                    System.Console.WriteLine("ENOCEAN_FUNCTION_NUMBER_READ_PAIR");
                                    // Clearing readAfterId here also cancels a pending refresh
                                    // after status. The payload goes to loadSwitchPair without a
                                    // length check in this method.
                                    IxneToMasterInstance.readAfterId = false;
                                    IxneToMasterInstance.loadSwitchPair(data);

                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_PAIR:
                                    /* Write pair */
                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_INFO:
                                    /* Read info - Selective repeater */
                                    System.Console.WriteLine("ENOCEAN_FUNCTION_NUMBER_INFO");
                                    // 10 bytes cover the last field, the 16-bit quota at offsets 8
                                    // and 9.
                                    if (data == null || data.Length < 10)
                                    {
                                        break;
                                    }
                                    // Layout: mode at 0, delay at 1 and 2, repetition at 3, alive
                                    // delay at 4 and 5, init delay at 6 and 7, quota at 8 and 9.
                                    var activationMode = data[0].ToString();
                                    IxneToMasterInstance.setDelayMode(activationMode);

                                    ushort delay = Util.SwapBytes16(System.BitConverter.ToUInt16(data, 1));
                                    IxneToMasterInstance.showDelay(delay.ToString());

                                    var repetition = data[3].ToString();
                                    IxneToMasterInstance.setRepetition(repetition);
                                    
                                    ushort aliveDelay = Util.SwapBytes16(System.BitConverter.ToUInt16(data, 4));
                                    IxneToMasterInstance.showAliveDelay(aliveDelay.ToString());

                                    ushort initDelay = Util.SwapBytes16(System.BitConverter.ToUInt16(data, 6));
                                    IxneToMasterInstance.showInitDelay(initDelay.ToString());

                                    ushort quotaVal = Util.SwapBytes16(System.BitConverter.ToUInt16(data, 8));
                                    IxneToMasterInstance.showQuota(quotaVal.ToString());

                                    // Saved only after every field has been shown, so the stored
                                    // state matches all values from this frame.
                                    IxneToMasterInstance.parametersManagerInstance.SaveState();
                                    
                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_SCHEDULE:
                                    /* Read schedule */
                                    System.Console.WriteLine("ENOCEAN_FUNCTION_NUMBER_READ_SCHEDULE");
                                    // The grid is emptied before the config's schedule string is
                                    // replaced, and restore_schedule then rebuilds it from that
                                    // string.
                                    IxneToMasterInstance.dataGridViewSchedule.Rows.Clear();
                                    // The payload goes to the hex conversion without a length
                                    // check in this method.
                                    IxneToMasterInstance.config.scheduleString = Util.ByteArrayToHexString(data, 16);
                                    IxneToMasterInstance.scheduleHandle.restore_schedule();
                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_SCHEDULE:
                                    /* Write schedule */
                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_DESCRIPTION:
                                    /* Write description */
                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SPOOL:
                                    /* Spooler upload */
                                    System.Console.WriteLine("ENOCEAN_FUNCTION_NUMBER_SPOOL");
                                    // 16 bytes are needed because the year is read from offset 15.
                                    if (data == null || data.Length < 16)
                                    {
                                        break;
                                    }

                                    // The date is built from bytes 13, 14 and 15, with 2000 added
                                    // to byte 15. The time is built in reverse byte order: bytes
                                    // 10, 11 and 12 holding 7, 30 and 9 give 09:30:07.
                                    var eventLogString = "\tF" + data[0] + ";"
                                                        + data[1] + "\tM"
                                                        + Util.SwapBytes32(System.BitConverter.ToUInt32(data, 2)) + "\tU"
                                                        + data[13].ToString("D2") + "/" + data[14].ToString("D2") + "/" + (data[15] + 2000) + "\tW"
                                                        + data[12].ToString("D2") + ":" + data[11].ToString("D2") + ":" + data[10].ToString("D2") + "\tV"
                                                        + Util.SwapBytes16(System.BitConverter.ToUInt16(data, 6)) + ";"
                                                        + Util.SwapBytes16(System.BitConverter.ToUInt16(data, 8));

                                    // The string is changed in place before it is written, so the
                                    // screen and the file get the same replaced text.
                                    IxneToMasterInstance.replaceEventName(ref eventLogString);
                                    IxneToMasterInstance.rtfLog.AppendText(System.DateTime.Now.ToString("HH:mm:ss") + ":" + eventLogString + "\n");
                                    IxneToMasterInstance.logAddToFile(System.DateTime.Now.ToString("HH:mm:ss") + ":" + eventLogString);
                                    break;

                                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_ID_ANSWER:
                                    /* Discovery */
                                    System.Console.WriteLine("ENOCEAN_FUNCTION_NUMBER_QUERY_ID_ANSWER");
                                    // Only byte 0, the device's RORG, is used, so a single byte is
                                    // enough.
                                    if (data == null || data.Length < 1)
                                    {
                                        break;
                                    }
                                    // Byte 0 of the answer is stored as the device's rorg.
                                    var discoveredRorg = data[0];
                                    var discoveredItem = new IxneToItem(rssi, sourceId.ToString("X8"), "", 0, discoveredRorg, -1, -1);

                                    var knownProduct = IxneToMasterInstance.IxneToItems.FirstOrDefault(x => x.id == discoveredItem.id);
                                    if (knownProduct == null)
                                    {
                                        if (IxneToMasterInstance.allowDiscover == true)
                                        {
                                            // The device is added before the web lookup, so it
                                            // stays in the list and is saved even if the request
                                            // fails or the reply has no "response" key.
                                            IxneToMasterInstance.IxneToItems.Add(discoveredItem);
                                            // Any reply that is not a JSON object becomes null
                                            // through "as". The "?." then gives null, and
                                            // comparing with true skips the serial number.
                                            var serialResponse = WebUtil.getWebJson("api/GetSerialFromID.php?EnOceanID=" + discoveredItem.id) as Newtonsoft.Json.Linq.JObject;
                                            if ((serialResponse?.ContainsKey("response") == true))
                                            {
                                                // The token is converted explicitly to uint, and the
                                                // serial number is set only when the key exists.
                                                discoveredItem.serialNumber = (uint)serialResponse["response"];
                                            }                                                
                                            IxneToMasterInstance.SaveIxneToToFile();
                                        }
                                    }
                                    else
                                    {
                                        // A known device answering discovery is marked seen and
                                        // enabled again, but its description and rorg are left as
                                        // they are.
                                        knownProduct.rssi = rssi;
                                        knownProduct.lastReceived = System.DateTime.Now;
                                        if(!knownProduct.enabled)
                                        {
                                            knownProduct.enabled = true;
                                        }
                                    }

                                    // Refreshed after every discovery answer, including ones
                                    // dropped because discovery is off.
                                    IxneToMasterInstance.RefreshIxneToItems();

                                    break;

                                // Unhandled function numbers are passed over.
                                default:
                                    break;
                            }
                            // Ends the management frame. Any bytes left in the buffer are then fed
                            // to the driver for the next frame.
                            break;

                        // Any other packet type is ignored after the console trace.
                        default:    /* ENOCEAN_PACKET_TYPE_UNKNOW */
                            break;
                    }
                }
            }
        }
    }
}
