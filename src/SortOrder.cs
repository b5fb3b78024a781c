namespace IxneTo
{
    /// <summary>
    /// The direction of IxneToItem.Sort; None leaves the list as it is.
    /// </summary>
    public enum SortOrder
    {
        None,
        Ascending,
        Descending
    }
}
