/*
 * Per-user settings are stored by name through ApplicationSettingsBase, and every access goes
 * through one synchronized shared instance.
 */
using System.Configuration;

namespace Lanvotia.Properties
{
    /// <summary>
    /// The program's settings, saved per user.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that settings can be read and written from more than
        /// one thread.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Mono writes the settings that were not changed as empty values, so each is set again
        /// before saving.
        /// </summary>
        public override void Save()
        {
            foreach (SettingsProperty property in Properties)
            {
                // The indexer's getter gives the saved value or, if none was saved, the default
                // from the attribute. Assigning it back marks each setting as changed before
                // base.Save runs.
                this[property.Name] = this[property.Name];
            }
            base.Save();
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int def_libid
        {
            // The stored value is unboxed to int, so it must hold an int; the default "0" is
            // converted to 0.
            get { return (int)this["def_libid"]; }
            set { this["def_libid"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int def_prodid
        {
            get { return (int)this["def_prodid"]; }
            set { this["def_prodid"] = value; }
        }

        /// <summary>
        /// Name of the product library file, without ".library".
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("E7160SL")]
        public string libname
        {
            // The default library is E7160SL, which is shown in the main window's status bar at
            // startup.
            get { return (string)this["libname"]; }
            set { this["libname"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string expiredate
        {
            // Empty until a value is set.
            get { return (string)this["expiredate"]; }
            set { this["expiredate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int role_id
        {
            get { return (int)this["role_id"]; }
            set { this["role_id"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string license
        {
            get { return (string)this["license"]; }
            set { this["license"] = value; }
        }
    }
}
