namespace IxneTo
{
    /// <summary>
    /// ESP3 packet types, as the packet type byte of a frame header carries them.
    /// </summary>
    public enum EnOceanPacketType
    {
        ENOCEAN_PACKET_TYPE_UNKNOWN = 0x00,
        ENOCEAN_PACKET_TYPE_RADIO_ERP1 = 0x01,
        ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND = 0x07,
    }
}
