namespace IxneTo
{
    /// <summary>
    /// The configuration read from the selected device: its schedule as four hex digits a row.
    /// </summary>
    public class Config
    {
        public string scheduleString = "";
    }
}
