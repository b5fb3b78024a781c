/*
 * Builds and sends remote management commands. sendRPCCommand checks the function number against a
 * fixed table of payload sizes and broadcast permissions. It then packs the function number, a
 * fixed manufacturer ID and the payload into one frame, and the destination and source IDs into an
 * optional-data frame, and hands both to EnOcean_driver.send_command as a remote management
 * packet. Both frames are static buffers shared by every call, so two calls running at once would
 * write into the same bytes. The source ID is parsed from Serial_driver.s_current_id on each call,
 * so that must hold a hex string before sending.
 */
using System;
using System.Windows.Forms;

namespace IxneTo
{
    class EnOcean_rpc
    {
        /// <summary>
        /// Static and never cleared, so bytes past 4 + dataSize keep values from earlier calls;
        /// only the first 4 + dataSize bytes are given as the length to send_command. 400 bytes
        /// covers the 4-byte header plus the largest payload in the switch, 40.
        /// </summary>
        static byte[] dataFrame = new byte[400];
        /// <summary>
        /// Only indexes 0 to 9 are filled: destination ID, source ID, an RSSI byte and a
        /// send-with-delay byte.
        /// </summary>
        static byte[] optionalDataFrame = new byte[32];

        public class enocean_rpc_def_t
        {
            public EnOceanFunctionNumber function_number { get; set; }

            public bool b_broadcast { get; set; }

            public bool b_response { get; set; }

            public byte uc_received_data_size { get; set; }

            public string s_function_name { get; set; }
        }

        public struct rpc_id_t
        {
            public byte uc_hard_version { get; set; }
            public UInt16 un_soft_revision { get; set; }
            public byte uc_soft_version { get; set; }
            public byte uc_soft_subversion { get; set; }
            public byte uc_year { get; set; }
            public byte uc_month { get; set; }
            public byte uc_day { get; set; }
            public byte uc_weekday { get; set; }
            public byte uc_hour { get; set; }
            public byte uc_min { get; set; }
            public byte uc_sec { get; set; }
            public UInt32 ui_serial_number { get; set; }
            public byte uc_sysaro_voltage { get; set; }
            public byte uc_cap_voltage { get; set; }
            public UInt16 un_total_event_number { get; set; }
            public byte uc_today_event_number { get; set; }
            public bool b_sysaro_state { get; set; }
            public bool un_quota { get; set; }
        };

        public class rpc_info_t
        {
            public byte uc_delay_mode { get; set; }
            public UInt16 un_off_delay { get; set; }
            public byte uc_repeater { get; set; }
            public UInt16 un_alive_delay { get; set; }
            public UInt16 un_init_delay { get; set; }
            public UInt16 un_quota { get; set; }
        };

        /// <summary>
        /// Holds one command before it is serialised; the constructor copies the payload, so later
        /// changes to the caller's array do not reach it.
        /// </summary>
        public struct rpcData
        {
            public ushort unFunctionNumber;
            public ushort unManufacturerId;
            public byte[] dataPayload;
            public uint ucRssi;

            public rpcData(
                ushort functionNumber,
                ushort manufacturerId,
                byte[] dataCmd,
                int dataSize,
                uint rssi)
            {
                unFunctionNumber = functionNumber;
                unManufacturerId = manufacturerId;

                ucRssi = rssi;

                // A non-zero size copies the whole caller array, not just dataSize bytes, and the
                // serialiser later reads dataSize of them, so dataCmd must be at least that long.
                // With size zero a one-byte placeholder is made and dataCmd is not read.
                if(dataSize != 0)
                {
                    dataPayload = new byte[dataCmd.Length];

                    for (int i = 0; i < dataCmd.Length; i++)
                    {
                        dataPayload[i] = dataCmd[i];
                    }
                }
                else
                {
                    dataPayload = new byte[1];
                }
            }
        }

        /// <summary>
        /// destinationId is ignored when broadcast is true. For a function number missing from the
        /// switch, or a broadcast on a function that does not allow it, the method logs and returns
        /// without sending; there is no return value, so callers cannot tell whether a frame went
        /// out.
        /// </summary>
        public static void sendRPCCommand(
            uint destinationId,
            EnOceanFunctionNumber functionNumber,
            byte[] dataToSend,
            bool broadcast
            )
        {
            int dataSize = 0;
            bool allowedBroadcast = false;

            // Sets the payload length each function needs and whether it may be broadcast;
            // functions with no size set send only the 4-byte header. Broadcast is allowed only
            // for ON, OFF, RESET, SET_CLOCK and SET_DATE.
            switch (functionNumber)
            {
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_DELAY:
                    dataSize = 2;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUOTA:
                    dataSize = 2;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ON:
                    allowedBroadcast = true;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_OFF:
                    allowedBroadcast = true;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_FLASH:
                    // FLASH reads dataToSend[0], so the array must be non-null and non-empty here;
                    // a first byte of 'U' or 'F' sends that one byte, and any other value sends
                    // the header alone.
                    if ((dataToSend[0] == 'U') || (dataToSend[0] == 'F'))
                    {
                        dataSize = 1;
                    }
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_RESET:
                    allowedBroadcast = true;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_DELAY_MODE:
                    dataSize = 1;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_REPEATER:
                    dataSize = 1;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ALIVE:
                    dataSize = 2;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_INIT:
                    dataSize = 2;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SET_CLOCK:
                    allowedBroadcast = true;
                    dataSize = 3;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SET_DATE:
                    allowedBroadcast = true;
                    dataSize = 3;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_SCHEDULE:
                    dataSize = 16;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_PAIR:
                    dataSize = 40;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_WRITE_DESCRIPTION:
                    dataSize = 32;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_UNLOCK:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_LOCK:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SET_CODE:
                    dataSize = 4;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_EMULATE_USB:
                    dataSize = 32;
                    break;

                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_ID:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ACTION:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_PING:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_FUNCTION:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_STATUS:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_START_SESSION:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_CLOSE_SESSION:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_REMOTE_LEARN:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_MEMORY_WRITE:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_MEMORY_READ:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ID:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_CLEAR:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_FACTORY:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_INFO:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_SCHEDULE:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_PAIR:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_DESCRIPTION:
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SPOOL:
                    break;

                // Any enum value not named above stops here, so a new function number must be
                // added to the switch before it can be sent.
                default:
                    Util.LogMessage("Bad state machine");
                    return;


            }

            // Runs after the switch, so an unknown function is logged as such even when broadcast
            // is also requested.
            if(broadcast && !allowedBroadcast)
            {
                Util.LogMessage("Broadcast not allowed");
                return;
            }

            // 0x7FF is split below into header bytes 0x07 and 0xFF.
            rpcData rpcdata = new rpcData(
                (ushort)functionNumber,
                0x7FF,      //Manufacturer ID,
                dataToSend,
                dataSize,
                255); // RSSI

            OptionalData optionalData;

            if (broadcast)
            {
                optionalData = new OptionalData(
                    EnOcean_rmcc.ENOCEAN_BROADCAST_DESTINATION_ID,
                    Util.ConvertHexStringToUint32(Serial_driver.s_current_id),
                    0xFF, 0);
            }
            else
            {
                optionalData = new OptionalData(
                destinationId,
                Util.ConvertHexStringToUint32(Serial_driver.s_current_id),
                0xFF, 0);
            }

            // Function number and manufacturer ID go high byte first; a function number of 0x0004
            // gives bytes 0x00, 0x04, followed by 0x07, 0xFF.
            dataFrame[0] = (byte)(rpcdata.unFunctionNumber >> 8);
            dataFrame[1] = (byte)(rpcdata.unFunctionNumber);
            dataFrame[2] = (byte)(rpcdata.unManufacturerId >> 8);
            dataFrame[3] = (byte)(rpcdata.unManufacturerId);

            // Copies exactly dataSize payload bytes from offset 4, so DELAY with its 2 bytes
            // yields a 6-byte frame.
            for (int i = 0; i < dataSize; i++)
            {
                dataFrame[4 + i] = rpcdata.dataPayload[i];
            }

            // IDs are stored high byte first: a destination of 0x01A2B3C4 becomes 0x01, 0xA2,
            // 0xB3, 0xC4 at indexes 0 to 3, and the source follows the same way at 4 to 7.
            optionalDataFrame[3] = (byte)(optionalData.uiDestinationId);
            optionalDataFrame[2] = (byte)(optionalData.uiDestinationId >> 8);
            optionalDataFrame[1] = (byte)(optionalData.uiDestinationId >> 16);
            optionalDataFrame[0] = (byte)(optionalData.uiDestinationId >> 24);

            optionalDataFrame[7] = (byte)(optionalData.uiSourceId);
            optionalDataFrame[6] = (byte)(optionalData.uiSourceId >> 8);
            optionalDataFrame[5] = (byte)(optionalData.uiSourceId >> 16);
            optionalDataFrame[4] = (byte)(optionalData.uiSourceId >> 24);

            // These two bytes end the optional data, which is why its length is passed as 10.
            optionalDataFrame[8] = optionalData.ucRssi;
            optionalDataFrame[9] = optionalData.ucSendWithDelay;

            EnOcean_driver.send_command(dataFrame, optionalDataFrame, EnOceanPacketType.ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND,
                4 + dataSize, 10);

            return;

        }
    };
}
