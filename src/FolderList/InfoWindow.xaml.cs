/*
 * Fills a properties window for one remote file or folder. Window_Loaded copies the name,
 * connection, type, display path, size, localized modification time, thumbnail and connection icon
 * from the Si and Meta properties, which the caller must set before the window loads. For a
 * folder, CalculateFolderSize walks the tree breadth-first on a thread-pool task through the
 * connection's wrapper and posts running totals back to the UI thread. One cancellation source is
 * shared by the walk and its UI updates, and closing the window cancels it so both stop.
 */
using Tallenia.DAO.Model;
using Tallenia.Settings;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Tallenia.FolderList
{
    /// <summary>
    /// InfoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class InfoWindow : Window
    {
        public ServerInfo? Si{ get; set; }
        public Metadata? Meta { get; set; }
        /// <summary>
        /// Cancelled only in Window_Closing. The folder walk checks it before each listing, between
        /// children and before each UI update.
        /// </summary>
        CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

        public InfoWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            cancelTokenSource.Cancel();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // If either property is missing, every field keeps its XAML default.
            if (Si == null || Meta == null)
            {
                return;
            }

            try
            {
                FileNameTextBox.Content = Meta.Name;
                ConnectionTextBox.Content = Si.DisplayName;

                if (Meta.IsDir)
                {
                    TypeTextBox.Content = LocalizationUtil.GetString("folder");
                }
                else
                {
                    var fileType = FileTypeUtil.GetShellFileType(Meta.Name);

                    // When the shell reports no type, the label is left as it is.
                    if (!string.IsNullOrWhiteSpace(fileType))
                    {
                        TypeTextBox.Content = fileType;
                    }
                }

                PathTextBox.Text = PathUtil.PathForDisplay(Si, Meta);

                if (Meta.IsDir)
                {
                    // The size label fills in asynchronously and changes as each folder is listed.
                    CalculateFolderSize();
                }
                else
                {
                    SizeTextBox.Content = $"{Meta.FileSize} {LocalizationUtil.GetString("info_bytes")} ({Meta.ReadableFileSize})";
                }

                // try to get locales from settings
                var cultureName = Properties.Settings.Default.LanguageCultureString;

                try
                {
                    // Picks cultures whose name ends with the stored setting. If the setting is
                    // null, EndsWith throws and the catch uses the current culture. If nothing
                    // matches, FirstOrDefault gives null, and a null format provider also means
                    // the current culture.
                    var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures).Where(c => c.Name.EndsWith(cultureName));
                    LastModifiedTextBox.Content = Meta.LastModifiedTime.ToString("F", cultures.FirstOrDefault());
                }
                catch
                {
                    LastModifiedTextBox.Content = Meta.LastModifiedTime.ToString("F", CultureInfo.CurrentCulture);
                }
                // Only an already stored thumbnail is shown; none is generated here.
                ThumbnailImage.Source = ThumbnailUtil.Instance().FetchThumbnailWithoutGenerating(Meta);
                ConnectionImage.Source = new BitmapImage(SettingUtils.IconTypeToResourceUri(Si.IconType));
            }
            catch (Exception ex)
            {
                // A failure leaves any fields set before it in place and is only logged.
                CommonUtil.LogDebug(ex);
            }
        }

        /// <summary>
        /// Counts files, subfolders and total file bytes under Meta by listing folders
        /// breadth-first from a queue.
        /// </summary>
        private void CalculateFolderSize()
        {
            // Copied into locals so the task uses the values present when the walk started.
            var startFolder = Meta;
            var si = Si;

            if (!startFolder.IsDir)
            {
                return;
            }

            Task.Run(async () =>
            {
                if (cancelTokenSource.IsCancellationRequested)
                {
                    // ignore canceled actions
                    return;
                }
                try
                {
                    var wp = WrapperHelper.GetWrapper(si);
                    (wp as BaseWrapper)?.ResetCancelTimerForever();
                    long filesCount = 0;
                    long foldersCount = 0;
                    // Example: a folder with files of 10 and 20 bytes and one subfolder holding a
                    // 5-byte file reads 30 bytes, 1 folder, 2 files after the first listing, then
                    // 35 bytes, 1 folder, 3 files after the second.
                    long sizeCount = 0;
                    var folderQueue = new Queue<Metadata>();
                    // The start folder is listed but is not counted in foldersCount; only the
                    // subfolders found are.
                    folderQueue.Enqueue(startFolder);
                    while (folderQueue.Count > 0)
                    {
                        if (cancelTokenSource.IsCancellationRequested)
                        {
                            break;
                        }

                        var folder = folderQueue.Dequeue();
                        var result = await wp.ContentsOfDirectoryAsync(folder);

                        // A failed listing is skipped: its children are not counted and no UI
                        // update is posted for it.
                        if (result.Success)
                        {
                            if (result.Data is List<Metadata> children)
                            {
                                foreach (var child in children)
                                {
                                    if (cancelTokenSource.IsCancellationRequested)
                                    {
                                        // This only leaves the foreach. The check at the top of
                                        // the while loop then ends the walk.
                                        break;
                                    }

                                    if (child.IsDir)
                                    {
                                        folderQueue.Enqueue(child);
                                        foldersCount++;
                                    }
                                    else
                                    {
                                        filesCount++;
                                        sizeCount += child.FileSize;
                                    }
                                }
                            }

                            // Posted after every successful listing, so the label shows partial
                            // totals while the walk continues.
                            await Dispatcher.InvokeAsync(() =>
                            {
                                try
                                {
                                    // The window may have closed between posting this update and
                                    // its run on the UI thread.
                                    if (cancelTokenSource.IsCancellationRequested)
                                    {
                                        return;
                                    }

                                    var summary = $"{sizeCount} {LocalizationUtil.GetString("info_bytes")} ({CommonUtil.PrettySize(sizeCount)}) {LocalizationUtil.GetString("folder_list_info_folder_includes")} {foldersCount} {LocalizationUtil.GetString("folder_summary_folders")}, {filesCount} {LocalizationUtil.GetString("folder_summary_files")}";
                                    SizeTextBox.Content = summary;
                                }
                                catch (Exception ex)
                                {
                                    CommonUtil.LogDebug(ex);
                                }
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    CommonUtil.LogDebug(ex);
                }
            });
        }
    }
}
