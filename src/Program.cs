using System;
using System.Windows.Forms;

namespace IxneTo
{
    static class Program
    {
        /// <summary>
        /// Each argument name=value sets the setting of that name for this run, for example
        /// portName=/dev/ttyUSB0.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                string[] setting = arg.Split(new char[] { '=' }, 2);
                Properties.Settings.Default[setting[0]] = Convert.ChangeType(setting[1], Properties.Settings.Default[setting[0]].GetType());
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new IxneTo_master());
        }
    }
}
