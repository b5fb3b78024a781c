/*
 * Sends one radio ERP1 telegram whose first byte is EnOcean_app.IXNETO_RORG. The caller's bytes
 * are followed by this device's source ID and a status byte, and the destination ID goes into a
 * seven-byte optional frame.
 */
namespace IxneTo
{
    /*****************************************
    *
    *   VLD
    *
    *******************************************/
    class EnOcean_vld
    {
        static byte[] optionalDataFrame = new byte[32];

        public static void send(
          uint destinationId,
          byte[] rawFrame,
          int dataSize)
        {
            int i;

            // Layout is RORG, dataSize payload bytes, four source-ID bytes high first, then status
            // 0x02, so the length is dataSize + 6 and the 20-byte buffer limits dataSize to 14.
            // With dataSize 4 the status byte lands at index 9.
            byte[] dataFrame = new byte[20];
            uint sourceId;
            sourceId = Util.ConvertHexStringToUint32(Serial_driver.s_current_id);

            dataFrame[0] = EnOcean_app.IXNETO_RORG;

            for (i = 0; i < dataSize; i++)
            {
                dataFrame[1 + i] = rawFrame[i];
            }

            dataFrame[1 + dataSize] = (byte)(sourceId >> 24);
            dataFrame[1 + dataSize + 1] = (byte)(sourceId >> 16);
            dataFrame[1 + dataSize + 2] = (byte)(sourceId >> 8);
            dataFrame[1 + dataSize + 3] = (byte)(sourceId & 0xFF);
     
            dataFrame[1 + dataSize + 4] = 0x02;

            // Seven optional bytes: byte 0 fixed at 3, destination high byte first at 1 to 4, then
            // fixed 0x4D and 0x00.
            optionalDataFrame[0] = 0x03; //subtel
            optionalDataFrame[4] = (byte)(destinationId);
            optionalDataFrame[3] = (byte)(destinationId >> 8);
            optionalDataFrame[2] = (byte)(destinationId >> 16);
            optionalDataFrame[1] = (byte)(destinationId >> 24);
            optionalDataFrame[5] = 0x4D; //RSSI
            optionalDataFrame[6] = 0x00;

            EnOcean_driver.send_command(dataFrame, optionalDataFrame,
                EnOceanPacketType.ENOCEAN_PACKET_TYPE_RADIO_ERP1,
                dataSize + 6, 7);

        }
    };
}
