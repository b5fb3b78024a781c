namespace IxneTo
{
    /// <summary>
    /// The item field that IxneToItem.Sort orders the list by.
    /// </summary>
    public enum SortField
    {
        Description,
        SerialNumber,
        Id,
        RSSI,
        LastReceived
    }
}
