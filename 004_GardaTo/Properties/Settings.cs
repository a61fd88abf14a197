using System.Configuration;

namespace GardaTo.Properties
{
    /// <summary>
    /// The user's settings: whether the licence was agreed to, and the versions last downloaded.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default { get { return defaultInstance; } }

        /// <summary>
        /// Sets every setting again before saving: Mono writes a setting that was never set as
        /// empty.
        /// </summary>
        public override void Save()
        {
            foreach (SettingsProperty property in Properties)
            {
                this[property.Name] = this[property.Name];
            }
            base.Save();
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AgreedToLicense
        {
            get { return (bool)this["AgreedToLicense"]; }
            set { this["AgreedToLicense"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0.0.0")]
        public string LastDLAppVersion
        {
            get { return (string)this["LastDLAppVersion"]; }
            set { this["LastDLAppVersion"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0.0.0")]
        public string LastDLFirmwareVersion
        {
            get { return (string)this["LastDLFirmwareVersion"]; }
            set { this["LastDLFirmwareVersion"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0.0.0")]
        public string LastDLCollarVersion
        {
            get { return (string)this["LastDLCollarVersion"]; }
            set { this["LastDLCollarVersion"] = value; }
        }
    }
}
