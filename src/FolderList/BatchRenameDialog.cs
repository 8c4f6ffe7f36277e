/*
 * A dialog that renames a list of items on a server in one batch, using one of three rules picked
 * by the tab control: find and replace, add text before or after the base name, or a custom name
 * plus a running number. CalculateNewName derives each new name from the current control values
 * and the item's position, and both RefreshPreview and the rename button call it, so the preview
 * matches what will be sent. Any change to an input control refreshes the preview. Renaming runs
 * on a background task, one item at a time, then reloads the parent folder list and closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Tallenia.DAO.Model;
using Tallenia.Purchase;
using Tallenia.Utils;
using Tallenia.Wrappers;

namespace Tallenia.FolderList
{
    public partial class BatchRenameDialog : Window
    {
        private ServerInfo serverInfo;
        private FolderListPage folderList;
        /// <summary>
        /// Set by the constructor; the order of this list gives each item's position, which the
        /// custom-format rule adds to the start number.
        /// </summary>
        private List<Metadata> items = new List<Metadata>();

        public BatchRenameDialog()
        {
            InitializeComponent();
        }

        public BatchRenameDialog(Window window, ServerInfo serverInfo, List<Metadata> items, FolderListPage parent) : this()
        {
            if (window != null)
            {
                Owner = window;
            }

            this.serverInfo = serverInfo;
            this.items = items;
            folderList = parent;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshPreview();
        }

        /// <summary>
        /// Accepts only text with no non-digit characters, so an empty string also passes.
        /// </summary>
        private bool checkStartNumberFormat(string text)
        {
            Regex regex = new Regex("[^0-9]+");
            if (regex.IsMatch(text))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Setting Text here raises TextChanged again, so each branch returns and lets that second
        /// call finish the checks and the preview refresh. This catches pasted text, which
        /// PreviewTextInput does not see; any non-digit clears the whole box.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Nine digits at most keeps the value below Int32.MaxValue, so Int32.Parse in
            // CalculateNewName cannot overflow.
            if (StartNumberBox.Text.Length > 9)
            {
                StartNumberBox.Text = StartNumberBox.Text.Substring(0, 9);
                return;
            }

            if (!checkStartNumberFormat(StartNumberBox.Text))
            {
                StartNumberBox.Text = "";
                return;
            }

            RefreshPreview();
        }

        private void StartNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (StartNumberBox.Text.Length >= 9)
            {
                e.Handled = true;
                return;
            }

            e.Handled = !checkStartNumberFormat(e.Text);
        }

        /// <summary>
        /// The purchase check runs first; without it no rename is attempted.
        /// </summary>
        private async void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            if (!PurchaseUtil.IsPurchased())
		    {
                PurchaseUtil.ShowPurchaseWindow(this);
                return;
            }

            // Only items whose name actually changes are collected, and fromList and toNames stay
            // index-aligned for the loop below.
            List<Metadata> fromList = new List<Metadata>();
            List<string> toNames = new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                Metadata metadata = items[i];
                string newName = CalculateNewName(metadata.Name, i);
                if (metadata == null || !metadata.Name.Equals(newName))
                {
                    fromList.Add(metadata);
                    toNames.Add(newName);
                }
            }

            if (fromList.Count <= 0)
            {
                return;
            }

            bool renameFailed = false;
            // The renames run in order. The first failure shows an error and ends the lambda, so
            // later items are not attempted and earlier renames stay done. renameFailed then keeps
            // the dialog open.
            await System.Threading.Tasks.Task.Run(async () =>
            {
                IWrapper wrapper = WrapperHelper.GetWrapper(serverInfo);
                for (int i = 0; i < fromList.Count; i++)
                {
                    Metadata fromMetadata = fromList[i];
                    Metadata toMetadata = (Metadata)fromMetadata.Clone();
                    toMetadata.Name = toNames[i];
                    // The target path keeps the source's parent folder and swaps only the last
                    // component, so /a/b/old.txt becomes /a/b/new.txt.
                    string parentPath = PathUtil.RemoveLastPathComponentUnix(fromMetadata.Path);
                    toMetadata.Path = PathUtil.Combine(parentPath, toMetadata.Name);
                    ResultType result = await wrapper.RenameFileOrFolderAsync(fromMetadata, toMetadata);
                    if (!result.Success)
                    {
                        CommonUtil.ShowError(LocalizationUtil.GetString("folderlist_rename_failed"));
                        renameFailed = true;
                        return;
                    }
                }
            });

            if (renameFailed)
            {
                return;
            }

            if (folderList != null)
            {
                folderList.LoadContents();
            }

            Close();
        }

        /// <summary>
        /// Handlers can fire while InitializeComponent is still building the controls, before
        /// RenameButton exists, so this returns early in that case.
        /// </summary>
        private void RefreshPreview()
        {
            if (RenameButton == null)
            {
                return;
            }

            // The button starts disabled and is enabled only if at least one item gets a different
            // name, so a batch with nothing to rename cannot be started.
            RenameButton.IsEnabled = false;
            List<PreviewItem> items = new List<PreviewItem>();
            if (this.items != null)
            {
                for (int i = 0; i < this.items.Count; i++)
                {
                    Metadata metaData = this.items[i];
                    string newName = CalculateNewName(metaData.Name, i);
                    PreviewItem previewItem = new PreviewItem
                    {
                        From = metaData.Name,
                        Act = "=",
                        To = newName,
                        GridWidth = PreviewListView.Width,
                        TextColor = new SolidColorBrush(SystemColors.ControlTextColor)
                    };
                    if (!newName.Equals(metaData.Name))
                    {
                        previewItem.Act = "→";
                        previewItem.TextColor = Brushes.Red;
                        RenameButton.IsEnabled = true;
                    }
                    items.Add(previewItem);
                }
            }
            PreviewListView.ItemsSource = items;
        }

        private void ActionTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshPreview();
        }

        private void NameFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshPreview();
        }

        private void Where_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshPreview();
        }

        private void AddBeforeAfter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshPreview();
        }

        /// <summary>
        /// Clearing every selection keeps the preview list display-only.
        /// </summary>
        private void PreviewListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listView = ((ListView)sender);
            listView.SelectedItem = null;
        }

        /// <summary>
        /// Returns the base name and the extension, without its dot, split at the last dot.
        /// Examples: "archive.tar.gz" gives "archive.tar" and "gz". "a." gives "a" and "". A
        /// leading dot, as in ".profile", counts as no extension because dotIndex must be above 0.
        /// </summary>
        private List<string> SplitFileNameAndExt(string fileName)
        {
            string name = fileName ?? "";
            string ext = "";
            try
            {
                int dotIndex = fileName.LastIndexOf('.');
                if (dotIndex > 0)
                {
                    name = fileName.Substring(0, dotIndex);
                    if (dotIndex > 0 && dotIndex + 1 < fileName.Length)
                    {
                        ext = fileName.Substring(dotIndex + 1);
                    }
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            return new List<string> { name, ext };
        }

        /// <summary>
        /// nextIndexValue is the item's position in the list. The result is trimmed, so leading and
        /// trailing spaces from the inputs never reach the new name.
        /// </summary>
        private string CalculateNewName(string oldName, int nextIndexValue)
        {
            string newName = oldName;

            if (ActionTab.SelectedIndex == 0) // Find & Replace
            {
                string findKeyword = FindBox.Text;
                string replaceWith = ReplaceWithBox.Text;
                if (CommonUtil.IsNotEmpty(findKeyword))
                {
                    // String.Replace with string arguments is ordinal and case-sensitive, and it
                    // replaces every occurrence, extension included.
                    newName = oldName.Replace(findKeyword, replaceWith);
                }
            }
            else if (ActionTab.SelectedIndex == 1) // Add
            {
                string addText = AddTextBox.Text;
                if (CommonUtil.IsNotEmpty(addText))
                {
                    // The added text goes around the base name only, and the extension is put back
                    // afterwards: adding "_v2" after "report.pdf" gives "report_v2.pdf".
                    var tempNameArray = SplitFileNameAndExt(oldName);
                    if (AddBeforeAfter.SelectedIndex == 0)
                    {
                        newName = tempNameArray[0] + addText;
                    }
                    else if (AddBeforeAfter.SelectedIndex == 1)
                    {
                        newName = addText + tempNameArray[0];
                    }
                    if (CommonUtil.IsNotEmpty(tempNameArray[1]))
                    {
                        newName = newName + "." + tempNameArray[1];
                    }
                }
            }
            else if (ActionTab.SelectedIndex == 2)  // Use custom format
            {
                string customFormat = CustomFormatBox.Text;
                // With no custom format the name is left unchanged, so the preview shows "=" for
                // every item.
                if (CommonUtil.IsEmpty(customFormat))
                {
                    return oldName;
                }

                int startIndex = 1;
                string startNumber = StartNumberBox.Text;
                if (CommonUtil.IsNotEmpty(startNumber))
                {
                    try
                    {
                        startIndex = Int32.Parse(startNumber);
                    }
                    catch { }
                }
                // Int32.Parse rejects a negative sign before this check is reached, so this
                // fallback to 1 holds only as a guard.
                if (startIndex < 0)
                {
                    startIndex = 1;
                }

                // Items are numbered from the start number upward; with start 5, the third item
                // (position 2) gets 7.
                int nextIndex = startIndex + nextIndexValue;
                string currentIndexText = "";
                int nameFormatSelectedIndex = NameFormat.SelectedIndex;
                int whereSelectedIndex = Where.SelectedIndex;
                if (nameFormatSelectedIndex == 0)
                {
                    currentIndexText = nextIndex.ToString();
                }
                else if (nameFormatSelectedIndex == 1)
                {
                    // The zero-padding width is the digit count of startIndex plus the item count.
                    // Example: start 1 with 12 items gives "13", so the width is 2 and the format
                    // is "D2", and the first item becomes "01".
                    string formatSpecifier = (startIndex + this.items.Count).ToString().Length.ToString();
                    formatSpecifier = "D" + formatSpecifier;
                    currentIndexText = nextIndex.ToString(formatSpecifier);
                }

                // Under this rule the old base name is dropped completely; only the extension
                // carries over.
                var tempNameArray = SplitFileNameAndExt(oldName);
                if (whereSelectedIndex == 0)
                {
                    newName = customFormat + currentIndexText;
                }
                else if (whereSelectedIndex == 1)
                {
                    newName = currentIndexText + customFormat;
                }

                if (CommonUtil.IsNotEmpty(tempNameArray[1]))
                {
                    newName = newName + "." + tempNameArray[1];
                }
            }

            return newName.Trim();
        }
    }
}
