namespace IxneTo
{
    /// <summary>
    /// Keeps the parameters of the selected device as they were last read from it.
    /// </summary>
    public class ParametersManager
    {
        private IxneTo_master IxneToMasterInstance;

        /// <summary>
        /// Mode, delay, repetition, alive delay, init delay and quota, in that order.
        /// </summary>
        public string[] savedState = new string[0];

        public ParametersManager(IxneTo_master IxneToMasterRef)
        {
            IxneToMasterInstance = IxneToMasterRef;
        }

        /// <summary>
        /// Records the values the parameters tab shows now.
        /// </summary>
        public void SaveState()
        {
            savedState = new string[] {
                IxneToMasterInstance.label_delay_mode.Text,
                IxneToMasterInstance.label_delay.Text,
                IxneToMasterInstance.label_repetition.Text,
                IxneToMasterInstance.label_alive_delay.Text,
                IxneToMasterInstance.label_init_delay.Text,
                IxneToMasterInstance.label_quota_parameter.Text };
        }
    }
}
