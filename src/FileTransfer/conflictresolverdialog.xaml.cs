/*
 * Single dialog that collects transfer tasks whose nodes already have their names at the
 * destination, and asks how to resolve each one. AddConflictTask queues a task with its first
 * conflicting node as the one shown. The Overwrite, Keep Both and Skip buttons set that node's
 * answer. ResolveNextNode then moves to the task's next unanswered conflict, or, when none is left
 * or the answer applies to all, drops the task and calls ResumeTransfer. Closing skips the tasks
 * still unanswered, resumes them and only hides the dialog, so the instance is reused.
 */
using Tallenia.Properties;
using Tallenia.Utils;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Tallenia.FileTransfer
{
    /// <summary>
    /// Interaction logic for ConflictResolverDialog.xaml
    /// </summary>
    public partial class ConflictResolverDialog : Window
    {
        /// <summary>
        /// Bound to the list view on load; it is locked whenever rows are added, removed or
        /// cleared.
        /// </summary>
        private readonly ObservableCollection<ConflictItem> conflictItems = new ObservableCollection<ConflictItem>();

        private static ConflictResolverDialog instance;
        private static readonly object locker = new object();

        public static ConflictResolverDialog SharedInstance()
        {
            if (instance == null)
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        instance = new ConflictResolverDialog();
                    }
                }
            }
            return instance;
        }

        private ConflictResolverDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each conflicting task calls this; while the dialog is already open the new task just
        /// joins its list, since a second ShowDialog on an open window throws.
        /// </summary>
        public new bool? ShowDialog()
        {
            if (IsVisible)
            {
                return null;
            }
            return base.ShowDialog();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SizeToContent = SizeToContent.Height;
            ConflictListView.ItemsSource = conflictItems;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            lock (conflictItems)
            {
                // A task counts as unanswered when its shown node is still None. Every node of
                // such a task, answered or not and conflicting or not, is set to Skip before the
                // task resumes.
                foreach (var item in conflictItems)
                {
                    if (item.ReslovingNode.ResolveType == ConflictResolveType.None)
                    {
                        item.ApplyToAll = true;
                        item.ReslovingNode.ResolveType = ConflictResolveType.Skip;
                        foreach (var node in item.Task.Nodes)
                        {
                            node.ResolveType = ConflictResolveType.Skip;
                        }
                        item.Task.ResumeTransfer();
                    }
                }
                // Cleared so the next opening starts empty; tasks already answered were removed in
                // ResolveNextNode.
                conflictItems.Clear();
            }
            // Hidden instead of closed, so the singleton can be shown again.
            e.Cancel = true;
            this.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// A task with no node flagged as existing in the destination is ignored, and this method
        /// does not show the dialog. Adding the same task twice gives two rows, and buttons with
        /// that ID act on the first row.
        /// </summary>
        public void AddConflictTask(FileTransferTask task)
        {
            ConflictItem item = new ConflictItem { Task = task };
            foreach (var node in task.Nodes)
            {
                if (node.FileNameExistedInDestination)
                {
                    item.ReslovingNode = node;
                    break;
                }
            }
            if (item.ReslovingNode == null)
            {
                return;
            }
            lock (conflictItems)
            {
                conflictItems.Add(item);
            }
        }

        /// <summary>
        /// Buttons carry the task ID in their Tag. A null ID returns null, and so does an ID with
        /// no row, in which case the button handlers do nothing.
        /// </summary>
        private ConflictItem GetConflictItemByTaskID(string taskID)
        {
            if (taskID == null)
            {
                return null;
            }
            ConflictItem item = null;
            foreach (ConflictItem temp in conflictItems)
            {
                if (taskID.Equals(temp.Task.TaskID))
                {
                    item = temp;
                    break;
                }
            }
            return item;
        }

        /// <summary>
        /// Example with conflicting nodes A and B and ApplyToAll false: after Skip on A, B is still
        /// None and becomes the shown node. Answering B then finds no None conflict, so the row is
        /// removed and the task resumes.
        /// </summary>
        private void ResolveNextNode(ConflictItem item, ConflictResolveType resolveType)
        {
            FileTransferNode nodeToResolve = null;
            foreach (var node in item.Task.Nodes)
            {
                if (node.FileNameExistedInDestination)
                {
                    // With ApplyToAll set, every conflicting node takes this answer, replacing
                    // earlier ones, and no next node is picked, so the task resumes at once.
                    if (item.ApplyToAll)
                    {
                        node.ResolveType = resolveType;
                    }
                    else
                    {
                        if (node.ResolveType == ConflictResolveType.None)
                        {
                            nodeToResolve = node;
                            break;
                        }
                    }
                }
            }

            if (nodeToResolve != null)
            {
                item.ReslovingNode = nodeToResolve;
            }
            else
            {
                lock (conflictItems)
                {
                    conflictItems.Remove(item);
                }

                // Resumed outside the lock. When this was the last row, Close runs the closing
                // handler, which finds nothing left and just hides the dialog.
                item.Task.ResumeTransfer();
                if (conflictItems.Count <= 0)
                {
                    Close();
                }
            }
        }

        private void OverwriteButton_Click(object sender, RoutedEventArgs e)
        {
            // The shown node takes the answer first, then ResolveNextNode applies it to the rest
            // or moves on; the Keep Both and Skip handlers follow the same flow.
            string taskID = (sender as Button).Tag as string;
            ConflictItem item = GetConflictItemByTaskID(taskID);
            if (item != null)
            {
                item.ReslovingNode.ResolveType = ConflictResolveType.Overwrite;
                ResolveNextNode(item, ConflictResolveType.Overwrite);
            }
        }

        private void KeepBothButton_Click(object sender, RoutedEventArgs e)
        {
            string taskID = (sender as Button).Tag as string;
            ConflictItem item = GetConflictItemByTaskID(taskID);
            if (item != null)
            {
                item.ReslovingNode.ResolveType = ConflictResolveType.KeepBoth;
                ResolveNextNode(item, ConflictResolveType.KeepBoth);
            }
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            string taskID = (sender as Button).Tag as string;
            ConflictItem item = GetConflictItemByTaskID(taskID);
            if (item != null)
            {
                item.ReslovingNode.ResolveType = ConflictResolveType.Skip;
                ResolveNextNode(item, ConflictResolveType.Skip);
            }
        }
    }
}
