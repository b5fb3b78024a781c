/*
 * The main window keeps every device it knows in IxneToItems, saves them as JSON under the user's
 * application data folder, and reloads them at start marked offline. It opens the dongle's serial
 * port once the window has loaded and closes it when the window closes. Selecting a device stores
 * its id in selectedId and sends a status request. The answers come back through the public show,
 * set and load methods, which fill the labels and lists. checkId and tabSelectiveRefresh let the
 * other classes act on the selected device and read the tab in view.
 */
using IxneTo.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace IxneTo
{
    /// <summary>
    /// The main window: the list of devices heard, and for the selected one its status, schedule,
    /// pairs, parameters and event log. EnOcean_app and Schedule fill its controls from the frames
    /// received.
    /// </summary>
    public class IxneTo_master : Form
    {
        /// <summary>
        /// Holds all devices, hidden ones included; only items with visible set reach the list box,
        /// and LoadIxneToItems replaces the whole list.
        /// </summary>
        public List<IxneToItem> IxneToItems = new List<IxneToItem>();
        /// <summary>
        /// New devices are added to the list only while this is set.
        /// </summary>
        public bool allowDiscover = false;
        /// <summary>
        /// Id of the selected device, 0 when none is selected.
        /// </summary>
        public uint selectedId = 0;
        public int idRequestRetry = 0;
        public bool b_rcv_log = false;
        /// <summary>
        /// Set when a device is selected, so that its status answer also reads the tab in view.
        /// </summary>
        public bool readAfterId = false;
        /// <summary>
        /// Read once, when the window is constructed; Program.Main applies name=value arguments to
        /// the settings before that, so an argument such as EnOceanDongle=False takes effect.
        /// </summary>
        public bool EnOceanDongle = Settings.Default.EnOceanDongle;
        public Config config;
        public Schedule scheduleHandle;
        public ParametersManager parametersManagerInstance;
        private EnOcean_app enOceanApp;

        public ListBox listBoxIxneToItems;
        public Label label_sn;
        public Label label_product;
        public Label label_date;
        public Label label_soft_version;
        public Label label_hard_version;
        public Label label_event_today;
        public Label label_total_events;
        public Label label_chipID;
        public Label label_rssi;
        public Label label_time;
        public Label label_sysaro_voltage;
        public Label label_InternalVoltage;
        public Label label_state;
        public Label label_quota;
        public Label labelQuotaDesc;
        public Label label_delay_mode;
        public Label label_delay;
        public Label label_repetition;
        public Label label_alive_delay;
        public Label label_init_delay;
        public Label label_quota_parameter;
        public GroupBox groupBoxQuota;
        public GroupBox groupBoxSecurity;
        public TabControl tabControl;
        public TabPage tabPage_status;
        public TabPage tabPage_schedule;
        public TabPage tabPage_pairs;
        public TabPage tabPage_parameters;
        public TabPage tabPage_log;
        public ListBox listBoxPairs;
        public RichTextBox rtfLog;
        public DataGridView dataGridViewSchedule;
        public Button buttonSaveSchedule;
        public Button buttonRestoreSchedule;
        public Button buttonNewSchedule;
        public Button buttonDiscover;
        public Button buttonSetClock;
        /// <summary>
        /// Set while the list is rebuilt, so that selecting the device again sends nothing.
        /// </summary>
        private bool refreshingList = false;

        /// <summary>
        /// Event names of the log, by event number.
        /// </summary>
        private static readonly string[] eventNames = { "Extinction", "Allumage", "Déverrouillage", "Verrouillage" };
        /// <summary>
        /// The items file and the log file both live here; each write calls
        /// Directory.CreateDirectory first, which does nothing when the folder already exists.
        /// </summary>
        private static readonly string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxneTo");
        private static readonly string itemsFile = Path.Combine(dataFolder, "IxneToItems.json");
        private static readonly string logFile = Path.Combine(dataFolder, "IxneTo.log");

        public IxneTo_master()
        {
            InitializeComponent();
            enOceanApp = new EnOcean_app(this);
            scheduleHandle = new Schedule(this);
            parametersManagerInstance = new ParametersManager(this);
            config = new Config();
            // Runs last because RefreshIxneToItems fills listBoxIxneToItems, which
            // InitializeComponent creates.
            LoadIxneToItems();
        }

        /// <summary>
        /// The port is opened once the window has a handle, since the bytes read are handed to it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                Serial_driver.Open(Settings.Default.portName, this);
                // This note goes only to the log box, not to the log file.
                rtfLog.AppendText("Port " + Settings.Default.portName + " ouvert\n");
            }
            catch (Exception ex)
            {
                // The failure is caught so the window still opens without a dongle;
                // Serial_driver.Write then logs a message instead of sending.
                rtfLog.AppendText("Impossible d'ouvrir le port " + Settings.Default.portName + " : " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// Looks for a newer version once the window is on screen.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Version.checkversion();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Close waits for the read thread to stop, which can take up to the port's 200 ms read
            // timeout.
            Serial_driver.Close();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Loads the devices saved by an earlier run. They count as offline until they are heard
        /// again.
        /// </summary>
        private void LoadIxneToItems()
        {
            if (File.Exists(itemsFile))
            {
                IxneToItems = JsonConvert.DeserializeObject<List<IxneToItem>>(File.ReadAllText(itemsFile));
                foreach (IxneToItem item in IxneToItems)
                {
                    // Cleared so that every loaded line shows "hors ligne" until the device is
                    // heard again.
                    item.enabled = false;
                }
            }
            // Also runs when no file exists, leaving an empty list.
            RefreshIxneToItems();
        }

        public void SaveIxneToToFile()
        {
            Directory.CreateDirectory(dataFolder);
            // The whole file is rewritten each time with the current list.
            File.WriteAllText(itemsFile, JsonConvert.SerializeObject(IxneToItems, Formatting.Indented));
        }

        /// <summary>
        /// Applies the filters of the settings and lists the visible devices, each line starting
        /// with the device's id in hex.
        /// </summary>
        public void RefreshIxneToItems()
        {
            IxneToItem.ApplyFilters(IxneToItems, SortField.Id, SortOrder.Ascending);
            // Clearing the items and setting SelectedIndex both raise SelectedIndexChanged;
            // without this flag each rebuild would resend the status request and set readAfterId.
            refreshingList = true;
            listBoxIxneToItems.BeginUpdate();
            listBoxIxneToItems.Items.Clear();
            foreach (IxneToItem item in IxneToItems.Where(x => x.visible))
            {
                // A line reads id, two spaces, description, the serial number only when it is not
                // zero, then RSSI, for example "0180A3F2  Salle  n° 1234  -70dBm". The handler
                // reads the first eight characters back as the id, so item.id must stay eight hex
                // digits.
                int index = listBoxIxneToItems.Items.Add(item.id + "  " + item.description
                    + ((item.serialNumber != 0) ? "  n° " + item.serialNumber : "")
                    + "  " + item.rssi + "dBm" + (item.locked ? "  verrouillé" : "") + (item.enabled ? "" : "  hors ligne"));
                // Puts the selection back on the device that was selected before the rebuild.
                if (Util.ConvertHexStringToUint32(item.id) == selectedId)
                {
                    listBoxIxneToItems.SelectedIndex = index;
                }
            }
            listBoxIxneToItems.EndUpdate();
            refreshingList = false;
        }

        /// <summary>
        /// The selected device becomes the one the window works on: its status is asked for, and
        /// the answer then reads the tab in view.
        /// </summary>
        private void listBoxIxneToItems_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refreshingList || listBoxIxneToItems.SelectedItem == null)
                return;
            // Takes the eight hex digits that start each line, so "0180A3F2  Salle" gives
            // 0x0180A3F2.
            selectedId = Util.ConvertHexStringToUint32(listBoxIxneToItems.SelectedItem.ToString().Substring(0, 8));
            readAfterId = true;
            // The status request carries an empty payload.
            EnOcean_rpc.sendRPCCommand(selectedId, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST, new byte[0], false);
        }

        /// <summary>
        /// From now on, devices that answer or are heard are added to the list.
        /// </summary>
        private void buttonDiscover_Click(object sender, EventArgs e)
        {
            // The flag is set before the query goes out so that the answers it draws are added.
            allowDiscover = true;
            EnOcean_rmcc.sendQueryID();
        }

        /// <summary>
        /// The tab brought into view reads its data from the selected device, if any.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            uint id = 0;
            // showMessage is false, so changing tabs with no device selected does nothing and
            // shows no message.
            if (checkId(ref id, false))
                tabSelectiveRefresh(id);
        }

        private void buttonSetClock_Click(object sender, EventArgs e)
        {
            uint id = 0;
            if (!checkId(ref id, true))
                return;
            EnOcean_app.setEnOceanDate(id);
            EnOcean_app.setEnOceanTime(id);
        }

        public void showIxneToState(int state)
        {
            switch (state)
            {
                // 0 is off, 1 is on and 0xFF is locked; any other state is shown as its decimal
                // number, so 2 shows "2".
                case 0:
                    label_state.Text = "Eteint";
                    break;
                case 1:
                    label_state.Text = "Allumé";
                    break;
                case 0xFF:
                    label_state.Text = "Verrouillé";
                    break;
                default:
                    label_state.Text = state.ToString();
                    break;
            }
        }

        public void showRemainingQuota(string quota)
        {
            label_quota.Text = quota;
        }

        public void logAddToFile(string line)
        {
            Directory.CreateDirectory(dataFolder);
            File.AppendAllText(logFile, line + Environment.NewLine);
        }

        /// <summary>
        /// Asks the device for the data of the tab in view.
        /// </summary>
        public void tabSelectiveRefresh(uint id)
        {
            EnOceanFunctionNumber functionNumber;
            if (tabControl.SelectedTab == tabPage_schedule)
                functionNumber = EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_SCHEDULE;
            else if (tabControl.SelectedTab == tabPage_pairs)
                functionNumber = EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_READ_PAIR;
            else if (tabControl.SelectedTab == tabPage_parameters)
                functionNumber = EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_INFO;
            else if (tabControl.SelectedTab == tabPage_log)
                functionNumber = EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_SPOOL;
            else
                return;
            // The status tab returns before this point; its data is read when a device is
            // selected.
            EnOcean_rpc.sendRPCCommand(id, functionNumber, new byte[0], false);
        }

        /// <summary>
        /// The pairs are ten switch ids of four bytes, high byte first; 00000000 and FFFFFFFF
        /// mark a free place.
        /// </summary>
        public void loadSwitchPair(byte[] data)
        {
            listBoxPairs.Items.Clear();
            for (int i = 0; i < 10; i++)
            {
                // The four bytes at 4*i are read as one uint and swapped, so bytes 01 80 A3 F2
                // show as 0180A3F2 on a little-endian machine. data must hold at least 40 bytes,
                // since BitConverter throws when fewer remain.
                uint pairId = Util.SwapBytes32(BitConverter.ToUInt32(data, 4 * i));
                if (pairId != 0 && pairId != 0xFFFFFFFF)
                {
                    listBoxPairs.Items.Add(pairId.ToString("X8"));
                }
            }
        }

        public void setDelayMode(string mode)
        {
            label_delay_mode.Text = mode;
        }

        public void showDelay(string delay)
        {
            label_delay.Text = delay + " s";
        }

        public void setRepetition(string repetition)
        {
            label_repetition.Text = repetition;
        }

        public void showAliveDelay(string aliveDelay)
        {
            label_alive_delay.Text = aliveDelay + " s";
        }

        public void showInitDelay(string initDelay)
        {
            label_init_delay.Text = initDelay + " s";
        }

        public void showQuota(string quota)
        {
            label_quota_parameter.Text = quota;
        }

        /// <summary>
        /// Puts the event's name in place of its number, the first field after the "F" tag.
        /// Numbers without a name stay.
        /// </summary>
        public void replaceEventName(ref string logLine)
        {
            // start points just past the F tag and end at the next ';'. For example "x\tF2;5"
            // gives 2 and becomes "x\tFDéverrouillage;5". The line must have a number there, or
            // Parse throws.
            int start = logLine.IndexOf("\tF") + 2;
            int end = logLine.IndexOf(';', start);
            int eventNumber = int.Parse(logLine.Substring(start, end - start));
            if (eventNumber < eventNames.Length)
            {
                logLine = logLine.Substring(0, start) + eventNames[eventNumber] + logLine.Substring(end);
            }
        }

        /// <summary>
        /// Gives the selected device's id; false when none is selected, telling the user so when
        /// showMessage is set.
        /// </summary>
        public bool checkId(ref uint id, bool showMessage)
        {
            // id is left unchanged when false is returned.
            if (selectedId == 0)
            {
                if (showMessage)
                {
                    MessageBox.Show("Aucun produit sélectionné.", "IxneTo");
                }
                return false;
            }
            id = selectedId;
            return true;
        }

        /// <summary>
        /// A TableLayoutPanel fills its cells left to right, so with two columns the caption lands
        /// in the first column and the value label beside it on the same row.
        /// </summary>
        private static Label AddField(TableLayoutPanel table, string caption)
        {
            Label value = new Label();
            value.AutoSize = true;
            table.Controls.Add(new Label { Text = caption, AutoSize = true });
            table.Controls.Add(value);
            return value;
        }

        private static TableLayoutPanel NewTable(DockStyle dock)
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.ColumnCount = 2;
            table.AutoSize = true;
            table.Dock = dock;
            return table;
        }

        /// <summary>
        /// The schedule grid's columns are Action at 0, the days Monday to Sunday at 1 to 7, hour
        /// at 8, enable at 9, lock at 10 and remove at 11. tabControl is added before the devices
        /// panel; WinForms docks the last control added first, so the panel keeps its 380 pixels on
        /// the left and the tabs fill the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.listBoxIxneToItems = new ListBox();
            this.tabControl = new TabControl();
            this.tabPage_status = new TabPage("Statut");
            this.tabPage_schedule = new TabPage("Programmation");
            this.tabPage_pairs = new TabPage("Appairages");
            this.tabPage_parameters = new TabPage("Paramètres");
            this.tabPage_log = new TabPage("Journal");
            this.SuspendLayout();
            //
            // listBoxIxneToItems
            //
            this.listBoxIxneToItems.Dock = DockStyle.Fill;
            this.listBoxIxneToItems.Name = "listBoxIxneToItems";
            this.listBoxIxneToItems.SelectedIndexChanged += new EventHandler(this.listBoxIxneToItems_SelectedIndexChanged);
            this.buttonDiscover = new Button { Text = "Découvrir", AutoSize = true };
            this.buttonDiscover.Click += new EventHandler(this.buttonDiscover_Click);
            this.buttonSetClock = new Button { Text = "Régler date et heure", AutoSize = true };
            this.buttonSetClock.Click += new EventHandler(this.buttonSetClock_Click);
            FlowLayoutPanel deviceButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            deviceButtons.Controls.Add(this.buttonDiscover);
            deviceButtons.Controls.Add(this.buttonSetClock);
            Panel devices = new Panel { Dock = DockStyle.Left, Width = 380 };
            devices.Controls.Add(this.listBoxIxneToItems);
            devices.Controls.Add(deviceButtons);
            //
            // tabPage_status
            //
            TableLayoutPanel status = NewTable(DockStyle.Fill);
            this.label_product = AddField(status, "Produit");
            this.label_sn = AddField(status, "N° de série");
            this.label_chipID = AddField(status, "Identifiant");
            this.label_hard_version = AddField(status, "Version matérielle");
            this.label_soft_version = AddField(status, "Version logicielle");
            this.label_date = AddField(status, "Date");
            this.label_time = AddField(status, "Heure");
            this.label_sysaro_voltage = AddField(status, "Tension Sysaro");
            this.label_InternalVoltage = AddField(status, "Tension interne");
            this.label_event_today = AddField(status, "Evénements du jour");
            this.label_total_events = AddField(status, "Total des événements");
            this.label_rssi = AddField(status, "Réception");
            this.tabPage_status.Controls.Add(status);
            //
            // tabPage_schedule: action, the seven days, hour, enable, lock, remove
            //
            this.dataGridViewSchedule = new DataGridView();
            this.dataGridViewSchedule.Dock = DockStyle.Fill;
            this.dataGridViewSchedule.Name = "dataGridViewSchedule";
            this.dataGridViewSchedule.AllowUserToAddRows = false;
            this.dataGridViewSchedule.AllowUserToDeleteRows = false;
            this.dataGridViewSchedule.AllowUserToResizeRows = false;
            this.dataGridViewSchedule.RowHeadersVisible = false;
            this.dataGridViewSchedule.ReadOnly = true;
            this.dataGridViewSchedule.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridViewSchedule.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Action" });
            foreach (string day in new string[] { "Lun", "Mar", "Mer", "Jeu", "Ven", "Sam", "Dim" })
            {
                this.dataGridViewSchedule.Columns.Add(new DataGridViewImageColumn { HeaderText = day });
            }
            this.dataGridViewSchedule.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Heure" });
            this.dataGridViewSchedule.Columns.Add(new DataGridViewImageColumn { HeaderText = "Actif" });
            this.dataGridViewSchedule.Columns.Add(new DataGridViewImageColumn { HeaderText = "Verrou" });
            this.dataGridViewSchedule.Columns.Add(new DataGridViewButtonColumn { HeaderText = "Supprimer", Text = "X", UseColumnTextForButtonValue = true });
            // modifyCell runs once the grid has finished its own mouse handling: Mono's grid reads
            // the clicked cell again after raising the event, and "X" may have removed its row.
            this.dataGridViewSchedule.CellMouseClick += (sender, e) => this.BeginInvoke(new Action(() => this.scheduleHandle.modifyCell(e)));
            this.buttonNewSchedule = new Button { Text = "Nouveau", AutoSize = true };
            this.buttonNewSchedule.Click += (sender, e) => this.scheduleHandle.newSchedule();
            this.buttonSaveSchedule = new Button { Text = "Envoyer", Enabled = false, AutoSize = true };
            this.buttonSaveSchedule.Click += (sender, e) => this.scheduleHandle.sendSchedule();
            this.buttonRestoreSchedule = new Button { Text = "Annuler", Enabled = false, AutoSize = true };
            this.buttonRestoreSchedule.Click += (sender, e) => this.scheduleHandle.restore_schedule();
            FlowLayoutPanel scheduleButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            scheduleButtons.Controls.Add(this.buttonNewSchedule);
            scheduleButtons.Controls.Add(this.buttonSaveSchedule);
            scheduleButtons.Controls.Add(this.buttonRestoreSchedule);
            this.tabPage_schedule.Controls.Add(this.dataGridViewSchedule);
            this.tabPage_schedule.Controls.Add(scheduleButtons);
            //
            // tabPage_pairs: enabled once the device has answered its status
            //
            this.listBoxPairs = new ListBox { Dock = DockStyle.Fill, Enabled = false };
            this.tabPage_pairs.Controls.Add(this.listBoxPairs);
            //
            // tabPage_parameters
            //
            TableLayoutPanel parameters = NewTable(DockStyle.Top);
            this.label_delay_mode = AddField(parameters, "Mode de temporisation");
            this.label_delay = AddField(parameters, "Temporisation");
            this.label_repetition = AddField(parameters, "Répétition");
            this.label_alive_delay = AddField(parameters, "Délai de présence");
            this.label_init_delay = AddField(parameters, "Délai d'initialisation");
            this.groupBoxQuota = new GroupBox { Text = "Quota", Dock = DockStyle.Top, Enabled = false, Height = 90 };
            TableLayoutPanel quota = NewTable(DockStyle.Fill);
            this.label_quota_parameter = AddField(quota, "Quota");
            this.labelQuotaDesc = new Label { Text = "Quota restant", AutoSize = true, Enabled = false };
            this.label_quota = new Label { AutoSize = true, Enabled = false };
            quota.Controls.Add(this.labelQuotaDesc);
            quota.Controls.Add(this.label_quota);
            this.groupBoxQuota.Controls.Add(quota);
            this.groupBoxSecurity = new GroupBox { Text = "Sécurité", Dock = DockStyle.Top, Enabled = false, Height = 60 };
            TableLayoutPanel security = NewTable(DockStyle.Fill);
            this.label_state = AddField(security, "Etat");
            this.groupBoxSecurity.Controls.Add(security);
            this.tabPage_parameters.Controls.Add(this.groupBoxSecurity);
            this.tabPage_parameters.Controls.Add(this.groupBoxQuota);
            this.tabPage_parameters.Controls.Add(parameters);
            //
            // tabPage_log
            //
            this.rtfLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Name = "rtfLog" };
            this.tabPage_log.Controls.Add(this.rtfLog);
            //
            // tabControl
            //
            this.tabControl.Dock = DockStyle.Fill;
            this.tabControl.SelectedIndexChanged += new EventHandler(this.tabControl_SelectedIndexChanged);
            this.tabControl.TabPages.AddRange(new TabPage[] { this.tabPage_status, this.tabPage_schedule, this.tabPage_pairs, this.tabPage_parameters, this.tabPage_log });
            //
            // IxneTo_master
            //
            this.ClientSize = new Size(1000, 560);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(devices);
            this.Name = "IxneTo_master";
            this.Text = Version.EmitHeader();
            this.ResumeLayout(false);
        }
    }
}
