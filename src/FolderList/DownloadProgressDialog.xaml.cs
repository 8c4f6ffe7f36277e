/*
 * Shows a modal-style progress window for one download through an IWrapper. The caller feeds
 * UpdateProgress with byte counts; closing the window cancels the wrapper's operation and clears
 * it, and if the window is activated after that it closes itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tallenia.Wrappers;
using Tallenia.DAO.Model;
using Tallenia.Utils;

namespace Tallenia.FolderList
{
    /// <summary>
    /// Interaction logic for DownloadProgressDialog.xaml
    /// </summary>
    public partial class DownloadProgressDialog : Window
    {
        private Metadata meta = null;
        private IWrapper wp = null;

        public DownloadProgressDialog(Metadata m, IWrapper wrapper)
        {
            meta = m;
            wp = wrapper;
            InitializeComponent();
            this.FileNameTextBlock.Text = m.Name;
        }

        /// <summary>
        /// Percent is done with long integer division, e.g. 512 of 2048 bytes gives 25. When the
        /// reported total is 0 or less, the file size from the metadata is used instead, and if
        /// that is also 0 or less nothing is updated.
        /// </summary>
        public void UpdateProgress(long finished, long total)
        {
            if (total <= 0)
            {
                total = meta.FileSize;
            }
            if (total <= 0)
            {
                return;
            }
            this.ProgressBar.Value = finished * 100 / total;
            String finishedPrettySize = CommonUtil.PrettySize(finished);
            String totalPrettySize = CommonUtil.PrettySize(total);
            this.ProgressTextBlock.Text = finishedPrettySize + " / " + totalPrettySize;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // The wrapper reference is only cleared in Window_Closing, so a null here means the
            // download was already cancelled and the window should not stay open.
            if (wp == null)
            {
                try
                {
                    this.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            wp.CancelOperation();
            wp = null;
        }
    }
}
