namespace IxneTo
{
    /// <summary>
    /// A default instance has all four fields zero, so optional fields left unset by callers read
    /// as zero.
    /// </summary>
    public struct OptionalData
    {
        public uint uiDestinationId;     /* Required only if destination rubber is engaged */
        public uint uiSourceId;          /* Required only if source rubber is engaged */
        public byte ucRssi;              /* Optional */
        public byte ucSendWithDelay;     /* Optional, only for point to point call messages. */

        public OptionalData(uint destinationId, uint sourceId, byte rssi, byte sendWithDelay)
        {
            uiDestinationId = destinationId;
            uiSourceId = sourceId;
            ucRssi = rssi;
            ucSendWithDelay = sendWithDelay;
        }
    }
}
