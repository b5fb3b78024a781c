/*
 * Packs and unpacks frames of the EnOcean serial protocol byte stream. send_command builds a whole
 * frame in the static frameToSend buffer, then logs it in hex and hands it to Serial_driver.Write.
 * The frame is a 0x55 sync byte, a four-byte header (data length high byte first, optional length,
 * packet type), a checksum over that header, the data and optional bytes, and a second checksum
 * over those. enoceanCommandRcv takes one received byte per call and walks the same layout as a
 * state machine, filling the shared rcvCommandFrame. After it returns true, the getters expose
 * that frame until the next frame's bytes overwrite it. All state is static, so every caller
 * shares one send buffer and one receive state.
 */
using System;
using System.Windows.Forms;

namespace IxneTo {
    class EnOcean_driver {
        /// <summary>
        /// Command codes as plain numeric values; no member has the value 0x27, so casting 0x27 to
        /// this enum gives an unnamed value.
        /// </summary>
        public enum EnOceanCommand
        {
            ENOCEAN_COMMAND_NO_COMMAND = 0x0,
            ENOCEAN_COMMAND_WR_SLEEP = 0x1,
            ENOCEAN_COMMAND_WR_RESET = 0x2,
            ENOCEAN_COMMAND_RD_VERSION = 0x3,
            ENOCEAN_COMMAND_RD_SYS_LOG = 0x4,
            ENOCEAN_COMMAND_WR_SYS_LOG = 0x5,
            ENOCEAN_COMMAND_WR_BIST = 0x6,
            ENOCEAN_COMMAND_WR_IDBASE = 0x7,
            ENOCEAN_COMMAND_RD_IDBASE = 0x8,
            ENOCEAN_COMMAND_WR_REPEATER = 0x9,
            ENOCEAN_COMMAND_RD_REPEATER = 0xA,
            ENOCEAN_COMMAND_WR_FILTER_ADD = 0xB,
            ENOCEAN_COMMAND_WR_FILTER_DEL = 0xC,
            ENOCEAN_COMMAND_WR_FILTER_DEL_ALL = 0xD,
            ENOCEAN_COMMAND_WR_FILTER_ENABLE = 0xE,
            ENOCEAN_COMMAND_RD_FILTER = 0xF,
            ENOCEAN_COMMAND_WR_WAIT_MATURITY = 0x10,
            ENOCEAN_COMMAND_WR_SUBTEL = 0x11,
            ENOCEAN_COMMAND_WR_MEM = 0x12,
            ENOCEAN_COMMAND_RD_MEM = 0x13,
            ENOCEAN_COMMAND_RD_MEM_ADDRESS = 0x14,
            ENOCEAN_COMMAND_RD_SECURITY = 0x15,
            ENOCEAN_COMMAND_WR_SECURITY = 0x16,
            ENOCEAN_COMMAND_WR_LEARNMODE = 0x17,
            ENOCEAN_COMMAND_RD_LEARNMODE = 0x18,
            ENOCEAN_COMMAND_WR_SECUREDEVICE_ADD = 0x19,
            ENOCEAN_COMMAND_WR_SECUREDEVICE_DEL = 0x1A,
            ENOCEAN_COMMAND_RD_SECUREDEVICE_BY_INDEX = 0x1B,
            ENOCEAN_COMMAND_WR_MODE = 0x1C,
            ENOCEAN_COMMAND_RD_NUMSECUREDEVICES = 0x1D,
            ENOCEAN_COMMAND_RD_SECUREDEVICE_BY_ID = 0x1E,
            ENOCEAN_COMMAND_WR_SECUREDEVICE_ADD_PSK = 0x1F,
            ENOCEAN_COMMAND_WR_SECUREDEVICE_ENDTEACHIN = 0x20,
            ENOCEAN_COMMAND_WR_TEMPORARY_RLC_WINDOW = 0x21,
            ENOCEAN_COMMAND_RD_SECUREDEVICE_PSK = 0x22,
            ENOCEAN_COMMAND_RD_DUTYCYCLE_LIMIT = 0x23,
            ENOCEAN_COMMAND_SET_BAUDRATE = 0x24,
            ENOCEAN_COMMAND_GET_FREQUENCY_INFO = 0x25,
            ENOCEAN_COMMAND_38T_STEPCODE = 0x26,
            ENOCEAN_COMMAND_40_RESERVED = 0x28,
            ENOCEAN_COMMAND_41_RESERVED = 0x29,
            ENOCEAN_COMMAND_42_RESERVED = 0x2A,
            ENOCEAN_COMMAND_43_RESERVED = 0x2B,
            ENOCEAN_COMMAND_44_RESERVED = 0x2C,
            ENOCEAN_COMMAND_45_RESERVED = 0x2D,
            ENOCEAN_COMMAND_WR_REMAN_CODE = 0x2E,
            ENOCEAN_COMMAND_WR_STARTUP_DELAY = 0x2F,
            ENOCEAN_COMMAND_WR_REMAN_REPEATING = 0x30,
            ENOCEAN_COMMAND_RD_REMAN_REPEATING = 0x31,
            ENOCEAN_COMMAND_SET_NOISETHRESHOLD = 0x32,
            ENOCEAN_COMMAND_GET_NOISETHRESHOLD = 0x33,
            ENOCEAN_COMMAND_52_RESERVED = 0x34,
            ENOCEAN_COMMAND_53_RESERVED = 0x35,
            ENOCEAN_COMMAND_WR_RLC_SAVE_PERIOD = 0x36,
            ENOCEAN_COMMAND_WR_RLC_LEGACY_MODE = 0x37,
            ENOCEAN_COMMAND_WR_SECUREDEVICEV2_ADD = 0x38,
            ENOCEAN_COMMAND_RD_SECUREDEVICEV2_BY_INDEX = 0x39,
            ENOCEAN_COMMAND_WR_RSSITEST_MODE = 0x3A,
            ENOCEAN_COMMAND_RD_RSSITEST_MODE = 0x3B,
            ENOCEAN_COMMAND_WR_SECUREDEVICE_MAINTENANCEKEY = 0x3C,
            ENOCEAN_COMMAND_RD_SECUREDEVICE_MAINTENANCEKEY = 0x3D,
            ENOCEAN_COMMAND_WR_TRANSPARENT_MODE = 0x3E,
            ENOCEAN_COMMAND_RD_TRANSPARENT_MODE = 0x3F,
            ENOCEAN_COMMAND_WR_TX_ONLY_MODE = 0x40,
            ENOCEAN_COMMAND_RD_TX_ONLY_MODE = 0x41,
        };

        public enum EnOceanReturnCode
        {
            ENOCEAN_RET_OK = 0x00,
            ENOCEAN_RET_ERROR = 0x01,
            ENOCEAN_RET_NOT_SUPPORTED = 0x02,
            ENOCEAN_RET_WRONG_PARAM = 0x03,
            ENOCEAN_RET_OPERATION_DENIED = 0x04,
            ENOCEAN_RET_LOCK_SET = 0x05,
            ENOCEAN_RET_BUFFER_TO_SMALL = 0x06,
            ENOCEAN_RET_NO_FREE_BUFFER = 0x07,

            ENOCEAN_RET_NB = 0x80,
        };

        /// <summary>
        /// Members without an explicit value continue from the one before: WRONG_TARGET_ID is 1,
        /// WRONG_DATA_SIZE 5, RPC_FAILED 8, CODE_DATA_SIZE_EXCEEDED 14, WRONG_DATA 15 and NB 16.
        /// </summary>
        public enum EnOceanFunctionReturnCode
        {
            ENOCEAN_FUNCTION_RET_OK = 0,
            ENOCEAN_FUNCTION_RET_WRONG_TARGET_ID,
            ENOCEAN_FUNCTION_RET_WRONG_MANUFACTURER_ID = 4,
            ENOCEAN_FUNCTION_RET_WRONG_DATA_SIZE,
            ENOCEAN_FUNCTION_RET_NOT_SENT = 7,
            ENOCEAN_FUNCTION_RET_RPC_FAILED,
            ENOCEAN_FUNCTION_RET_ADDRESS_OUT_OF_RANGE = 13,
            ENOCEAN_FUNCTION_RET_CODE_DATA_SIZE_EXCEEDED,
            ENOCEAN_FUNCTION_RET_WRONG_DATA,

            ENOCEAN_FUNCTION_RET_NB,

        }

        /// <summary>
        /// Plain holder for a command code and two byte settings; the constructor only copies its
        /// three arguments.
        /// </summary>
        public class EnOceanCoWrRepeater
        {
            public EnOceanCommand Code { get; set; }
            public byte UcRepEnable { get; set; }
            public byte UcRepLevel { get; set; }

            public EnOceanCoWrRepeater(EnOceanCommand code, byte ucRepEnable, byte ucRepLevel)
            {
                this.Code = code;
                this.UcRepEnable = ucRepEnable;
                this.UcRepLevel = ucRepLevel;
            }
        }
        /// <summary>
        /// Two length bytes follow the 0x55 sync byte; the receiver counts this value down as it
        /// shifts each length byte into place.
        /// </summary>
        public const int RCV_COMMAND_HEADER_SIZE = 2;
        public const int RCV_COMMAND_FRAME_SIZE = 8;
        public const int RCV_COMMAND_TIMEOUT = 100;
        /// <summary>
        /// Largest data length the receiver accepts. A longer announced length sends it back to
        /// waiting for 0x55, and rawData is allocated at this size.
        /// </summary>
        public const int DATA_FRAME_LENGTH = 45;
        /// <summary>
        /// Largest optional length the receiver accepts, and the size of rawOptionalData.
        /// </summary>
        public const int OPTIONAL_FRAME_LENGTH = 10;

        /// <summary>
        /// Shared outgoing buffer, refilled from index 0 by each send_command. A frame adds 7 bytes
        /// to its data and optional bytes (sync, four header bytes, two checksums), so those two
        /// lengths together must stay at or below 493, or frame_put throws
        /// IndexOutOfRangeException.
        /// </summary>
        static byte[] frameToSend = new byte[500];
        /// <summary>
        /// Running checksum of enoceanCommandRcv. send_command keeps its own in sendCrc, so a send
        /// while a frame is being received leaves the receive check alone.
        /// </summary>
        static byte crc;
        static byte sendCrc;
        /// <summary>
        /// Next free position in frameToSend; send_command resets it, and at the end it is the byte
        /// count passed to Serial_driver.Write.
        /// </summary>
        static int frameIndex;

        /// <summary>
        /// Holds the one frame being received. The arrays have fixed sizes matching the receiver's
        /// limits, so a shorter frame leaves bytes past its announced length as they were.
        /// </summary>
        public class RcvCommandFrame
        {
            public ushort UnDataLength { get; set; }
            public ushort UcOptionalLength { get; set; }
            public EnOceanPacketType PacketType { get; set; }
            public byte UcCrc8h { get; set; }
            public byte UcCrc8d { get; set; }
            public byte[] rawData = new byte[DATA_FRAME_LENGTH];
            public byte[] rawOptionalData = new byte[OPTIONAL_FRAME_LENGTH];

            public RcvCommandFrame(byte unDataLength, byte ucOptionalLength, EnOceanPacketType packetType, byte UcCrc8hArg, byte ucCrc8dArg)
            {
                UnDataLength = unDataLength;
                UcOptionalLength = ucOptionalLength;
                PacketType = packetType;
                UcCrc8h = UcCrc8hArg;
                UcCrc8d = ucCrc8dArg;
                SetBytesToZero(rawData);
                SetBytesToZero(rawOptionalData);

            }

        }

        /// <summary>
        /// Receive states in the order the bytes arrive; a checksum mismatch or an oversize length
        /// returns the parser to HEADER.
        /// </summary>
        public enum RcvCommandStep
        {
            ENOCEAN_COMMAND_STEP_HEADER,
            ENOCEAN_COMMAND_STEP_DATA_LENGTH,
            ENOCEAN_COMMAND_STEP_OPTIONAL_LENGTH,
            ENOCEAN_COMMAND_STEP_PACKET_TYPE,
            ENOCEAN_COMMAND_STEP_CRC8H,
            ENOCEAN_COMMAND_STEP_DATA,
            ENOCEAN_COMMAND_STEP_OPTIONAL_DATA, 
            ENOCEAN_COMMAND_STEP_CRC8D
        }

        /// <summary>
        /// Persists between calls, so one frame's bytes may arrive across many calls to
        /// enoceanCommandRcv.
        /// </summary>
        static RcvCommandStep rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_HEADER;
        /// <summary>
        /// In DATA_LENGTH it counts the length bytes still to read (2, then 1, then 0); in DATA and
        /// OPTIONAL_DATA it is the write index into the current array.
        /// </summary>
        static int uc_rcv_command_char_count = 0;
        /// <summary>
        /// Single shared receive frame; each new frame overwrites its fields and arrays in place.
        /// </summary>
        public static RcvCommandFrame rcvCommandFrame = new RcvCommandFrame(0, 0, EnOceanPacketType.ENOCEAN_PACKET_TYPE_UNKNOWN, 0, 0);
        static long rcv_start_time;

        /// <summary>
        /// Zeroes every element in place; a null array throws instead of being skipped.
        /// </summary>
        public static void SetBytesToZero(byte[] array)
        {
            if (array == null) throw new ArgumentNullException(nameof(array), "The array cannot be null.");
            for (int i = 0; i < array.Length; i++) array[i] = 0;
        }

        public static EnOceanPacketType getPacketType()
        {
            return rcvCommandFrame.PacketType;
        }

        /// <summary>
        /// Returns the live array, not a copy: the next frame is written into it, so callers must
        /// read it before feeding more bytes to enoceanCommandRcv.
        /// </summary>
        public static byte[] getRawData()
        {
            return rcvCommandFrame.rawData;
        }

        public static byte[] getRawOptionalData()
        {
            return rcvCommandFrame.rawOptionalData;
        }

        /// <summary>
        /// Data length from the last accepted header; only this many leading bytes of getRawData
        /// belong to the current frame.
        /// </summary>
        public static ushort rcvDataSize()
        {
            return rcvCommandFrame.UnDataLength;
        }

        static bool queryId(ref string s_id)
        {
            return true;
        }

        /// <summary>
        /// Appends without touching the checksum; it is used for the sync byte and for the two
        /// checksum bytes, which no checksum covers.
        /// </summary>
        static void frame_put(byte byteToAdd)
        {
            frameToSend[frameIndex] = byteToAdd;
            frameIndex++;
        }

        /// <summary>
        /// Appends the byte and folds it into sendCrc with Util.calc_CRC; every header, data and
        /// optional byte goes through here.
        /// </summary>
        static void send_and_compute_crc(byte byteToSend)
        {
            frame_put(byteToSend);
            sendCrc = Util.calc_CRC(byteToSend, sendCrc);
        }

        /// <summary>
        /// The arrays must hold at least un_data_length and uc_optional_length bytes; only those
        /// leading bytes are sent. Both lengths are counted down to zero in the loops below.
        /// </summary>
        public static void send_command(byte[] dataFrame, byte[] optionalDataFrame, EnOceanPacketType packet_type, int un_data_length, int uc_optional_length)
        {
            // Starting both at zero keeps the previous send's bytes and checksum out of this
            // frame.
            sendCrc = 0;
            frameIndex = 0;
            frame_put(0x55);
            // The data length goes out high byte first, so 7 becomes 0x00 then 0x07. Only the low
            // 8 bits of uc_optional_length are sent, so 10 is 0x0A.
            send_and_compute_crc((byte)((un_data_length >> 8) & 0xFF));
            send_and_compute_crc((byte)((un_data_length) & 0xFF));
            send_and_compute_crc((byte)(uc_optional_length));
            send_and_compute_crc((byte)packet_type);
            // The header checksum covers only the four bytes after 0x55. Resetting sendCrc next
            // starts a separate checksum for data and optional bytes, matching the receiver's
            // reset at CRC8H.
            frame_put(sendCrc);
            sendCrc = 0;
            int index = 0;
            while (un_data_length != 0) {
                send_and_compute_crc(dataFrame[index]);
                index++;
                un_data_length--;
            }
            index = 0;
            while (uc_optional_length != 0)
            {
                send_and_compute_crc(optionalDataFrame[index]);
                index++;
                uc_optional_length--;
            }
            // The second checksum covers the data bytes, then the optional bytes, in the order
            // they were sent.
            frame_put(sendCrc);
            // Prints the whole frame in hex before it is written; for example, a query-ID frame
            // begins 55 00 07 0A.
            Console.Write("TX: ");
            for (int i = 0; i < frameIndex; i++) Console.Write("{0:X2} ", frameToSend[i]);
            Console.WriteLine();
            Serial_driver.Write(frameToSend, frameIndex);
        }

        /// <summary>
        /// Feed one byte per call. It returns true only on the byte that completes a frame whose
        /// data checksum matches, and rcvCommandFrame then holds that frame. Every other byte
        /// returns false, including bytes skipped while waiting for 0x55; errors are only printed
        /// to the console.
        /// </summary>
        public static bool enoceanCommandRcv(byte uc_rcv_char)
        {
            switch (rcv_command_step)
            {
                case RcvCommandStep.ENOCEAN_COMMAND_STEP_HEADER:
                    // Any other byte is dropped here, so after an error the parser resynchronises
                    // on the next 0x55.
                    if (uc_rcv_char == 0x55)
                    {
                        crc = 0;
                        uc_rcv_command_char_count = RCV_COMMAND_HEADER_SIZE;
                        // Must be cleared because the length bytes are ORed in below.
                        rcvCommandFrame.UnDataLength = 0;
                        rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_DATA_LENGTH;
                        rcv_start_time = Util.timeGet();
                    }
                    else
                    {
                        /* nothing to do */
                    }
                    break;

                case RcvCommandStep.ENOCEAN_COMMAND_STEP_DATA_LENGTH:
                    uc_rcv_command_char_count--;
                    // Worked example: bytes 0x00 then 0x2D. The first gives count 1, shift 8,
                    // value 0; the second gives count 0, shift 0, value 45. Any nonzero first byte
                    // already exceeds 45 and resets the parser.
                    rcvCommandFrame.UnDataLength = (ushort)(rcvCommandFrame.UnDataLength | (uc_rcv_char << ((uc_rcv_command_char_count) * 8)));
                    // The check runs on each length byte before the checksum update, so an
                    // oversize length stops the frame before any data is stored.
                    if (rcvCommandFrame.UnDataLength > DATA_FRAME_LENGTH)
                    {
                        /* rcv overflow, reset the loop */
                        rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_HEADER;
                        Console.WriteLine("E_SIZE_OVERFLOW");
                        break;
                    }
                    else
                    {
                        /* nothing to do */
                    }
                    crc = Util.calc_CRC(uc_rcv_char, crc);
                    if (uc_rcv_command_char_count == 0)
                    {
                        rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_OPTIONAL_LENGTH;
                    }
                    else
                    {
                        /* nothing to do */
                    }
                    break;
                case EnOcean_driver.RcvCommandStep.ENOCEAN_COMMAND_STEP_OPTIONAL_LENGTH:
                    // The byte is stored before the check, so an oversize value stays in
                    // UcOptionalLength until the next frame sets it.
                    rcvCommandFrame.UcOptionalLength = uc_rcv_char;
                    if (rcvCommandFrame.UcOptionalLength > OPTIONAL_FRAME_LENGTH)
                    {
                        /* rcv overflow, reset the loop */
                        rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_HEADER;
                        Console.WriteLine("E_SIZE_OVERFLOW");
                        break;
                    }
                    else
                    {
                        /* nothing to do */
                    }
                    crc = Util.calc_CRC(uc_rcv_char, crc);
                    rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_PACKET_TYPE;
                    break;
                case EnOcean_driver.RcvCommandStep.ENOCEAN_COMMAND_STEP_PACKET_TYPE:
                    // Any byte is accepted; a value with no named EnOceanPacketType member is kept
                    // as it is.
                    rcvCommandFrame.PacketType = (EnOceanPacketType)uc_rcv_char;
                    crc = Util.calc_CRC(uc_rcv_char, crc);
                    rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_CRC8H;
                    break;

                case EnOcean_driver.RcvCommandStep.ENOCEAN_COMMAND_STEP_CRC8H:
                    // Compared with the checksum of the four header bytes; on a mismatch the frame
                    // is dropped and the parser waits for a new 0x55.
                    if (uc_rcv_char != crc)
                    {
                        rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_HEADER;
                        Console.WriteLine("E_BAD_CRC");
                    }
                    else
                    {
                        rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_DATA;
                        // The count now becomes the write index, and crc restarts so the data
                        // checksum covers only data and optional bytes, as send_command computes
                        // it.
                        uc_rcv_command_char_count = 0;
                        crc = 0;
                    }
                    break;
                case EnOcean_driver.RcvCommandStep.ENOCEAN_COMMAND_STEP_DATA:
                    rcvCommandFrame.rawData[uc_rcv_command_char_count] = uc_rcv_char;
                    uc_rcv_command_char_count++;
                    // UnDataLength is at most 45 at this point, so the index stays inside rawData.
                    if (uc_rcv_command_char_count >= rcvCommandFrame.UnDataLength)
                    {
                        uc_rcv_command_char_count = 0;
                        // With zero optional length the parser skips straight to the final
                        // checksum.
                        if (rcvCommandFrame.UcOptionalLength != 0)
                        {
                            rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_OPTIONAL_DATA;
                        }
                        else
                        {
                            rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_CRC8D;
                        }
                    }
                    // The byte is added to crc even when the state changes above, since that check
                    // only picks the next state.
                    crc = Util.calc_CRC(uc_rcv_char, crc);
                    break;
                case EnOcean_driver.RcvCommandStep.ENOCEAN_COMMAND_STEP_OPTIONAL_DATA:
                    rcvCommandFrame.rawOptionalData[uc_rcv_command_char_count] = uc_rcv_char;
                    uc_rcv_command_char_count++;
                    // UcOptionalLength is at most 10 here, so the index stays inside
                    // rawOptionalData.
                    if (uc_rcv_command_char_count >= rcvCommandFrame.UcOptionalLength)
                    {
                        uc_rcv_command_char_count = 0;
                        rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_CRC8D;
                    }
                    crc = Util.calc_CRC(uc_rcv_char, crc);
                    break;
                case EnOcean_driver.RcvCommandStep.ENOCEAN_COMMAND_STEP_CRC8D:
                    // The state returns to HEADER before the comparison, so success and failure
                    // both leave the parser ready for the next frame.
                    rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_HEADER;
                    if (crc == uc_rcv_char)
                    {
                        return true;
                    }
                    else
                    {
                        Console.WriteLine("E_BAD_CRC");
                    }
                    break;
                default:
                    rcv_command_step = RcvCommandStep.ENOCEAN_COMMAND_STEP_HEADER;
                    break;
            }
            return false;
        }
    }
}
