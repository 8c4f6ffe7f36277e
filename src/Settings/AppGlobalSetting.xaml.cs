/*
 * A dialog for the app-wide settings. The constructor fills each control from Properties.Settings,
 * ThemeUtil and LocalizationUtil. Save first checks the four numeric boxes and writes nothing if
 * any is invalid. It then stores the settings, reschedules background tasks only when the sync
 * interval changed, applies theme and language, and calls reloadPanels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tallenia.FileTransfer.Worker;
using Tallenia.Utils;

namespace Tallenia.Settings
{
    /// <summary>
    /// App-wide settings: theme, language, file display, transfers, sync and slideshow. Save
    /// writes them all and calls reloadPanels so both file panels show the new settings.
    /// </summary>
    public partial class AppGlobalSetting : Window
    {
        /// <summary>
        /// Supplied by the opener and invoked once after a successful save; it may be null.
        /// </summary>
        private readonly Action reloadPanels;

        public AppGlobalSetting(Action reloadPanels)
        {
            InitializeComponent();
            this.reloadPanels = reloadPanels;

            Properties.Settings settings = Properties.Settings.Default;
            // The combo box index is used as the ThemeStyle value, so item order in the XAML must
            // follow the enum order.
            themeComboBox.SelectedIndex = (int)ThemeUtil.GetCurrentTheme();
            SelectLanguage(LocalizationUtil.GetCurrentLanguage());
            showFileExtensionCheckBox.IsChecked = settings.ShowFileExtension;
            showHiddenFilesCheckBox.IsChecked = settings.ShowHiddenFiles;
            autoGenThumbnailCheckBox.IsChecked = settings.AutoGenThumbnail;
            heicDecoderCheckBox.IsChecked = settings.HeicDecoder;
            thumbWidthTextBox.Text = settings.ThumbViewImageWidth.ToString();
            maxTransferTextBox.Text = settings.MaxTransferCount.ToString();
            syncIntervalTextBox.Text = settings.FileSyncInterval.ToString();
            autoSyncConnectionCheckBox.IsChecked = settings.AutoSyncConnection;
            networkDiscoveryCheckBox.IsChecked = settings.NetworkDiscovery;
            slideIntervalTextBox.Text = settings.PhotoSlideInterval.ToString();
            slideRepeatCheckBox.IsChecked = settings.PhotoSlideRepeat;
            slideShuffleCheckBox.IsChecked = settings.PhotoSlideShuffle;
        }

        /// <summary>
        /// LocalizationUtil starts from "en-US" and also accepts "zh-CN"; both map to their file
        /// codes here.
        /// </summary>
        private void SelectLanguage(string code)
        {
            // For example, "zh-CN" becomes "zh-Hans" and is then matched against each item's Tag.
            // Other codes are compared as given.
            if ("en-US".Equals(code))
            {
                code = "en";
            }
            else if ("zh-CN".Equals(code))
            {
                code = "zh-Hans";
            }
            // The first item stays selected when no Tag matches, so save always has an item to
            // read.
            languageComboBox.SelectedIndex = 0;
            foreach (ComboBoxItem item in languageComboBox.Items)
            {
                if (code.Equals(item.Tag as string))
                {
                    languageComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Every number must be a whole number of at least 1: a zero transfer count blocks every
        /// transfer and a zero interval gives a zero-length timer.
        /// </summary>
        private bool ReadPositive(TextBox textBox, string name, out int value)
        {
            // Text is trimmed before parsing. " 12 " gives 12 and passes, while "0", "-3", "1.5"
            // or an empty box fail.
            if (!int.TryParse(textBox.Text.Trim(), out value) || value < 1)
            {
                CommonUtil.ShowError(name + " must be a whole number of at least 1");
                textBox.Focus();
                return false;
            }
            return true;
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            int thumbWidth, maxTransfer, syncInterval, slideInterval;
            // The || chain stops at the first invalid box. Only that box shows an error and gets
            // focus, and no setting is changed.
            if (!ReadPositive(thumbWidthTextBox, "Thumbnail width", out thumbWidth)
                || !ReadPositive(maxTransferTextBox, "Simultaneous transfers", out maxTransfer)
                || !ReadPositive(syncIntervalTextBox, "Folder sync interval", out syncInterval)
                || !ReadPositive(slideIntervalTextBox, "Slideshow interval", out slideInterval))
            {
                return;
            }

            Properties.Settings settings = Properties.Settings.Default;
            // This must be compared before FileSyncInterval is overwritten below; afterwards the
            // two values would always be equal.
            bool syncIntervalChanged = settings.FileSyncInterval != syncInterval;
            settings.ShowFileExtension = showFileExtensionCheckBox.IsChecked == true;
            settings.ShowHiddenFiles = showHiddenFilesCheckBox.IsChecked == true;
            settings.AutoGenThumbnail = autoGenThumbnailCheckBox.IsChecked == true;
            settings.HeicDecoder = heicDecoderCheckBox.IsChecked == true;
            settings.ThumbViewImageWidth = thumbWidth;
            settings.MaxTransferCount = maxTransfer;
            settings.FileSyncInterval = syncInterval;
            settings.AutoSyncConnection = autoSyncConnectionCheckBox.IsChecked == true;
            settings.NetworkDiscovery = networkDiscoveryCheckBox.IsChecked == true;
            settings.PhotoSlideInterval = slideInterval;
            settings.PhotoSlideRepeat = slideRepeatCheckBox.IsChecked == true;
            settings.PhotoSlideShuffle = slideShuffleCheckBox.IsChecked == true;
            // All values are persisted together here; until now they were changed only in memory.
            settings.Save();

            if (syncIntervalChanged)
            {
                // Skipped when the interval is unchanged, so existing schedules are left alone.
                BackgroundWorker.SharedInstance().RescheduleTasks();
            }

            // This is the inverse of the constructor's mapping: index to ThemeStyle.
            ThemeStyle theme = (ThemeStyle)themeComboBox.SelectedIndex;
            ThemeUtil.SaveTheme(theme);
            ThemeUtil.Configure(theme);

            // Uses the Tag code, such as "en" or "zh-Hans", not the "en-US" form that
            // LocalizationUtil may report.
            string language = (languageComboBox.SelectedItem as ComboBoxItem).Tag as string;
            LocalizationUtil.SaveLanguage(language);
            LocalizationUtil.Configure(language);

            // Runs after theme and language are configured, so the reloaded panels pick up both.
            reloadPanels?.Invoke();
            Close();
        }

        private void clearCacheBtn_Click(object sender, RoutedEventArgs e)
        {
            // Works on its own and takes effect at once, apart from Save.
            PathUtil.ClearCacheAndTempData();
            CommonUtil.ShowInfo("Cache cleared");
        }
    }
}
