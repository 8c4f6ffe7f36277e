/*
 * Typed user settings for the app, stored per user by ApplicationSettingsBase. Each property reads
 * and writes the base indexer under its own name. A property's DefaultSettingValue string is
 * converted to the property's type and used until a value has been saved. Assignments change only
 * the in-memory values, so they reach the config file only when Save is called, as
 * AppGlobalSetting does after writing its fields.
 */
using System.Configuration;

namespace Tallenia.Properties
{
    /// <summary>
    /// The user settings of the app, kept by ApplicationSettingsBase in the user's config file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks the instance so its indexer locks around each read and write. The one
        /// shared instance can then be used from background code as well as the UI thread.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every caller shares this one instance, so a value set anywhere is seen everywhere at
        /// once, even before Save.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The indexer key must equal the property name, because ApplicationSettingsBase builds its
        /// property list from the public properties by name. A key that matches no property makes
        /// the indexer throw instead of returning a default.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LanguageCultureString
        {
            get { return (string)this["LanguageCultureString"]; }
            set { this["LanguageCultureString"] = value; }
        }

        /// <summary>
        /// The cast unboxes the stored value, whose type is taken from the property's declared
        /// type. A default string that does not convert to int would fail when the setting is first
        /// loaded, not here.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int AppBarStyle
        {
            get { return (int)this["AppBarStyle"]; }
            set { this["AppBarStyle"] = value; }
        }

        /// <summary>
        /// "False" and "True" defaults are parsed as bool, so an unsaved value reads as false here.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DualPanelMode
        {
            get { return (bool)this["DualPanelMode"]; }
            set { this["DualPanelMode"] = value; }
        }

        /// <summary>
        /// Top, Left, Height and Width all read 0 until a window position has been saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public double Top
        {
            get { return (double)this["Top"]; }
            set { this["Top"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double Left
        {
            get { return (double)this["Left"]; }
            set { this["Left"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double Height
        {
            get { return (double)this["Height"]; }
            set { this["Height"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double Width
        {
            get { return (double)this["Width"]; }
            set { this["Width"] = value; }
        }

        /// <summary>
        /// Stored apart from the four bounds above, so a maximized window can keep its normal size
        /// and position as well.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool Maximized
        {
            get { return (bool)this["Maximized"]; }
            set { this["Maximized"] = value; }
        }

        /// <summary>
        /// AppGlobalSetting gets the current theme from ThemeUtil rather than from this value, and
        /// saves it through ThemeUtil.SaveTheme.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int Theme
        {
            get { return (int)this["Theme"]; }
            set { this["Theme"] = value; }
        }

        /// <summary>
        /// Defaults to true, so discovery runs until the user turns it off in AppGlobalSetting.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool NetworkDiscovery
        {
            get { return (bool)this["NetworkDiscovery"]; }
            set { this["NetworkDiscovery"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool HeicDecoder
        {
            get { return (bool)this["HeicDecoder"]; }
            set { this["HeicDecoder"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoGenThumbnail
        {
            get { return (bool)this["AutoGenThumbnail"]; }
            set { this["AutoGenThumbnail"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowFileExtension
        {
            get { return (bool)this["ShowFileExtension"]; }
            set { this["ShowFileExtension"] = value; }
        }

        /// <summary>
        /// AppGlobalSetting accepts only whole numbers of at least 1 for this and the other numeric
        /// settings it edits; the default here is 100.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("100")]
        public int ThumbViewImageWidth
        {
            get { return (int)this["ThumbViewImageWidth"]; }
            set { this["ThumbViewImageWidth"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoSyncConnection
        {
            get { return (bool)this["AutoSyncConnection"]; }
            set { this["AutoSyncConnection"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoSyncInitialized
        {
            get { return (bool)this["AutoSyncInitialized"]; }
            set { this["AutoSyncInitialized"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ShowHiddenFiles
        {
            get { return (bool)this["ShowHiddenFiles"]; }
            set { this["ShowHiddenFiles"] = value; }
        }

        /// <summary>
        /// The default is 3; AppGlobalSetting rejects 0 or less, because a count of 0 would block
        /// every transfer.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("3")]
        public int MaxTransferCount
        {
            get { return (int)this["MaxTransferCount"]; }
            set { this["MaxTransferCount"] = value; }
        }

        /// <summary>
        /// When this value changes, AppGlobalSetting asks BackgroundWorker to reschedule its tasks.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("30")]
        public int FileSyncInterval
        {
            get { return (int)this["FileSyncInterval"]; }
            set { this["FileSyncInterval"] = value; }
        }

        /// <summary>
        /// The default is 5; AppGlobalSetting rejects 0 or less.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5")]
        public int PhotoSlideInterval
        {
            get { return (int)this["PhotoSlideInterval"]; }
            set { this["PhotoSlideInterval"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PhotoSlideRepeat
        {
            get { return (bool)this["PhotoSlideRepeat"]; }
            set { this["PhotoSlideRepeat"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PhotoSlideShuffle
        {
            get { return (bool)this["PhotoSlideShuffle"]; }
            set { this["PhotoSlideShuffle"] = value; }
        }

        /// <summary>
        /// The default is an empty string, since the DefaultSettingValue is "".
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string PurchaseQueryKey
        {
            get { return (string)this["PurchaseQueryKey"]; }
            set { this["PurchaseQueryKey"] = value; }
        }
    }
}
