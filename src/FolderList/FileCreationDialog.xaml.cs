/*
 * Asks the user for a new file or folder name, pre-filled and pre-selected, and checks it before
 * passing it on. OK trims the text and checks it in order: not empty, accepted by
 * PathUtil.IsValidFileName, and not equal to any name in the given folder contents. Only a name
 * that passes all three is given to the callback, after which the dialog closes; otherwise a
 * warning is shown and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;

namespace Tallenia.FolderList
{
    /// <summary>
    /// Interaction logic for FileCreationDialog.xaml
    /// </summary>
    public partial class FileCreationDialog : Window
    {
        private Action<String> okButtonAction;
        private List<Metadata> contents;

        public FileCreationDialog(String title, String fileName, Action<String> okAction, List<Metadata> folderContents)
        {
            InitializeComponent();

            this.okButtonAction = okAction;
            this.contents = folderContents;
            this.Title = title;
            this.NameTextBox.Text = fileName;
            // Selects only the part before the last dot so typing replaces the name but keeps the
            // extension, e.g. "report.txt" selects "report". A leading-dot name such as
            // ".gitignore" has pos 0 and is selected whole.
            int pos = fileName.LastIndexOf(".");
            if (pos > 0)
            {
                this.NameTextBox.Select(0, pos);
            }
            else
            {
                NameTextBox.SelectAll();
            }
            NameTextBox.Focus();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            String name = NameTextBox.Text.Trim();
            if (IsValidFileName(name))
            {
                this.okButtonAction.Invoke(name);
                this.Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private bool IsValidFileName(string name)
        {
            bool validity = true;
            if (String.IsNullOrEmpty(name))
            {
                MessageBox.Show(LocalizationUtil.GetString("folder_list_empty_name"), LocalizationUtil.GetString("error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                validity = false;
            }
            else if (!PathUtil.IsValidFileName(name))
            {
                MessageBox.Show(LocalizationUtil.GetString("folder_invalide_name"), LocalizationUtil.GetString("error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                validity = false;
            }
            else
            {
                foreach (Metadata m in this.contents)
                {
                    // Exact, case-sensitive comparison against every existing name in the folder
                    // contents passed to the constructor.
                    if (name.Equals(m.Name))
                    {
                        MessageBox.Show(LocalizationUtil.GetString("folder_list_item_existed"), LocalizationUtil.GetString("error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        validity = false;
                    }
                }
            }
            return validity;
        }
    }
}
