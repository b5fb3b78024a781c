/*
 * Builds and parses remote-management packets that travel through EnOcean_driver. sendQueryID
 * packs a broadcast query-ID request into two reused static buffers, with multi-byte fields high
 * byte first, and sends 7 data bytes and 10 optional bytes through send_command.
 * EnOceanAppRmccProcess decodes the raw arrays of a received frame with ByteArrayToOptionalData
 * and ByteArrayToMainData and keeps the results in the static mainData and optionalData. It then
 * hands the function number, source ID and a negated signal value back through its ref parameters.
 */
using System;

namespace IxneTo
{
    class EnOcean_rmcc
    {
        public const uint ENOCEAN_BROADCAST_DESTINATION_ID = 0xFFFFFFFF;
        public struct rmccData
        {
            public ushort unFunctionNumber;
            public ushort unManufacturerId;
            public byte[] aucEep;
            public uint ucRssi;

            /// <summary>
            /// Always allocates a fresh three-byte aucEep and copies only the first three bytes of
            /// eep. A shorter eep leaves aucEep all zero, and a null eep throws
            /// NullReferenceException at eep.Length.
            /// </summary>
            public rmccData(ushort functionNumber, ushort manufacturerId, byte[] eep, uint rssi)
            {
                unFunctionNumber = functionNumber;
                unManufacturerId = manufacturerId;
                aucEep = new byte[3];
                if (eep.Length >= 3)
                {
                    Array.Copy(eep, aucEep, 3);
                }
                ucRssi = rssi;
            }
        };

        /// <summary>
        /// Reused by every sendQueryID; only the leading 7 and 10 bytes are sent.
        /// </summary>
        static byte[] dataFrame = new byte[32];
        static byte[] optionalDataFrame = new byte[32];

        public static rmccData mainData;
        public static OptionalData optionalData;

        public static void sendQueryID()
        {
            byte[] eep = new byte[3];
            eep[0] = 0;
            eep[1] = 0;
            eep[2] = 0;
            // 0x07FF is written as the manufacturer ID; the 0xFF signal argument stays in the
            // struct and is not copied into dataFrame.
            rmccData rmccData = new rmccData((ushort)EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_ID, 0x07FF, eep, 0xFF);
            // The source ID comes from the hex text in Serial_driver.s_current_id. The destination
            // is 0xFFFFFFFF, so all four destination bytes are 0xFF.
            OptionalData optionalData = new OptionalData(ENOCEAN_BROADCAST_DESTINATION_ID, Util.ConvertHexStringToUint32(Serial_driver.s_current_id), 0xFF, 0x00);
            dataFrame[1] = (byte)((rmccData.unFunctionNumber) & 0xFF);
            // High byte first: index 0 gets bits 8 to 15 and index 1 gets bits 0 to 7; the IDs
            // below follow the same order across four bytes.
            dataFrame[0] = (byte)((rmccData.unFunctionNumber >> 8) & 0xFF);
            dataFrame[3] = (byte)((rmccData.unManufacturerId) & 0xFF);
            dataFrame[2] = (byte)((rmccData.unManufacturerId >> 8) & 0xFF);
            dataFrame[4] = rmccData.aucEep[0];
            dataFrame[5] = rmccData.aucEep[1];
            dataFrame[6] = rmccData.aucEep[2];
            optionalDataFrame[3] = (byte)((optionalData.uiDestinationId) & 0xFF);
            optionalDataFrame[2] = (byte)((optionalData.uiDestinationId >> 8) & 0xFF);
            optionalDataFrame[1] = (byte)((optionalData.uiDestinationId >> 16) & 0xFF);
            optionalDataFrame[0] = (byte)((optionalData.uiDestinationId >> 24) & 0xFF);

            optionalDataFrame[7] = (byte)((optionalData.uiSourceId) & 0xFF);
            optionalDataFrame[6] = (byte)((optionalData.uiSourceId >> 8) & 0xFF);
            optionalDataFrame[5] = (byte)((optionalData.uiSourceId >> 16) & 0xFF);
            optionalDataFrame[4] = (byte)((optionalData.uiSourceId >> 24) & 0xFF);
            optionalDataFrame[8] = optionalData.ucRssi;
            optionalDataFrame[9] = optionalData.ucSendWithDelay;

            // Lengths 7 and 10 match the bytes filled above: function number, manufacturer ID and
            // EEP, then destination, source, signal and delay.
            EnOcean_driver.send_command(dataFrame, optionalDataFrame, EnOceanPacketType.ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND, 7, 10);
        }

        public static rmccData ByteArrayToMainData(byte[] byteArray)
        {
            // The receiver's rawData is always 45 bytes, so this check passes for it; bytes past
            // the received data length hold zeros or leftovers from an earlier frame.
            if (byteArray == null || byteArray.Length < 11)
            {
                throw new ArgumentException("Byte array is too short to convert to MainData.");
            }
            // Bytes 0-1 and 2-3 are read by BitConverter in host order and passed through
            // Util.SwapBytes16; the signal value at bytes 7-10 is read with no swap.
            ushort functionNumber = Util.SwapBytes16(BitConverter.ToUInt16(byteArray, 0));
            ushort manufacturerId = Util.SwapBytes16(BitConverter.ToUInt16(byteArray, 2));
            byte[] eep = new byte[3];
            Array.Copy(byteArray, 4, eep, 0, 3);
            // Reading 4 bytes from offset 7 needs at least 11 bytes, as the length check asks.
            uint rssi = BitConverter.ToUInt32(byteArray, 7);

            return new rmccData(functionNumber, manufacturerId, eep, rssi);
        }

        /// <summary>
        /// Reads the destination ID from offset 0 and the source from offset 4, the order that
        /// sendQueryID writes.
        /// </summary>
        public static OptionalData ByteArrayToOptionalData(byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length < 10)
            {
                throw new ArgumentException("Byte array is too short to convert to OptionalData.");
            }

            uint destinationId = Util.SwapBytes32(BitConverter.ToUInt32(byteArray, 0));
            uint sourceId = Util.SwapBytes32(BitConverter.ToUInt32(byteArray, 4));
            byte rssi = byteArray[8];
            // Index 9 needs 10 bytes, as the length check asks.
            byte sendWithDelay = byteArray[9];

            return new OptionalData(destinationId, sourceId, rssi, sendWithDelay);
        }

        /* parse function for rmcc */
        public static void EnOceanAppRmccProcess(byte[] rawData, byte[] rawOptionalData, ref int rssi, ref uint sourceId, ref EnOceanFunctionNumber rcvFunctionNumber)
        {
            // Optional data is decoded first, so if decoding the main data throws, optionalData
            // has already been replaced.
            optionalData = ByteArrayToOptionalData(rawOptionalData);
            mainData = ByteArrayToMainData(rawData);
            rcvFunctionNumber = (EnOceanFunctionNumber)mainData.unFunctionNumber;
            switch (rcvFunctionNumber)
            {
                case EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_ID:
                    break;
                default:
                    break;

            }
            // The byte value is negated, so 0x50 (80) gives -80.
            rssi = -optionalData.ucRssi;
            sourceId = optionalData.uiSourceId;
        }
    }
}
