using System.Configuration;

namespace IxneTo.Properties
{
    /// <summary>
    /// User settings: the list filters that IxneToItem.ApplyFilters reads by name and the serial
    /// port of the dongle. The defaults stand here and in App.config.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool filterIxneTo
        {
            get { return (bool)this["filterIxneTo"]; }
            set { this["filterIxneTo"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool filterSwitch
        {
            get { return (bool)this["filterSwitch"]; }
            set { this["filterSwitch"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool filterOtherProducts
        {
            get { return (bool)this["filterOtherProducts"]; }
            set { this["filterOtherProducts"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool filterMinimumRSSI
        {
            get { return (bool)this["filterMinimumRSSI"]; }
            set { this["filterMinimumRSSI"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-100")]
        public int filterMinimumRSSIValue
        {
            get { return (int)this["filterMinimumRSSIValue"]; }
            set { this["filterMinimumRSSIValue"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool filterSpecificDescription
        {
            get { return (bool)this["filterSpecificDescription"]; }
            set { this["filterSpecificDescription"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string filterSpecificDescriptionString
        {
            get { return (string)this["filterSpecificDescriptionString"]; }
            set { this["filterSpecificDescriptionString"] = value; }
        }

        /// <summary>
        /// When set, devices not heard since the start (loaded from the file) stay in the list.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool filterOfflineProducts
        {
            get { return (bool)this["filterOfflineProducts"]; }
            set { this["filterOfflineProducts"] = value; }
        }

        /// <summary>
        /// Serial port of the USB dongle, for example COM3 on Windows or /dev/ttyUSB0 elsewhere.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("COM3")]
        public string portName
        {
            get { return (string)this["portName"]; }
            set { this["portName"] = value; }
        }

        /// <summary>
        /// True when the port is an EnOcean dongle; false for a device on a serial cable, which
        /// takes text commands.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EnOceanDongle
        {
            get { return (bool)this["EnOceanDongle"]; }
            set { this["EnOceanDongle"] = value; }
        }

        /// <summary>
        /// Base address of the web server, ending with "/".
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://" + WebUtil.serverName + "/")]
        public string serverAddress
        {
            get { return (string)this["serverAddress"]; }
            set { this["serverAddress"] = value; }
        }
    }
}
