/*
 * Single window that lists every transfer task, bound on load to the manager's observable
 * collection. Closing it only hides it and unregisters it from WindowManager, so the one instance
 * and its list survive. SharedInstance registers the window again on each call. Show and Activate
 * scroll the list to the bottom after the base call, and DelayClose goes through the same hiding
 * close. Each row's cancel button finds its task by the ID in the button's Tag.
 */
using Tallenia.Properties;
using Tallenia.Utils;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Tallenia.FileTransfer
{
    /// <summary>
    /// Interaction logic for FileTransferWindow.xaml
    /// </summary>
    public partial class FileTransferWindow : Window
    {
        private static FileTransferWindow instance;
        private static readonly object locker = new object();

        /// <summary>
        /// Creates the window once under a double-checked lock, but calls AddWindow on every call,
        /// not only on creation.
        /// </summary>
        public static FileTransferWindow SharedInstance()
        {
            if (instance == null)
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        instance = new FileTransferWindow();
                    }
                }
            }
            WindowManager.SharedManager().AddWindow(instance);
            return instance;
        }


        //Since FTListView is not ready when Loading property changed, can't use Loaded event
        //https://stackoverflow.com/questions/7700329/scroll-down-a-listview-to-the-bottom-automatically
        //https://stackoverflow.com/questions/42096284/programmatically-find-and-use-the-scrollviewer-inside-a-listview
        public void ScrollToEnd()
        {
            // Any failure while walking the visual tree, such as a child that is not a Border or
            // ScrollViewer, is swallowed and the list stays where it was.
            try
            {
                // When the list has no visual children yet, nothing scrolls.
                if (VisualTreeHelper.GetChildrenCount(FTListView) > 0)
                {
                    //Border area under listview
                    Border border = (Border)VisualTreeHelper.GetChild(FTListView, 0);            //index 0 is for Border, about 16 pixels height
                    ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);  //need listviw.Height = 'Auto'
                    if (scrollViewer != null)
                    {
                        scrollViewer.ScrollToBottom();
                    }
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Hides Window.Show with new, so the scroll runs only when the call goes through a
        /// FileTransferWindow reference, not a Window-typed one; the same holds for Activate below.
        /// </summary>
        public new void Show()
        {
            base.Show();
            ScrollToEnd();
        }

        public new bool Activate()
        {
            var result = base.Activate();
            ScrollToEnd();
            return result;
        }

        private FileTransferWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizes the height to the rows while leaving the width as set.
            SizeToContent = SizeToContent.Height;
            FileTransferTaskManager mgr = FileTransferTaskManager.SharedInstance();
            FTListView.ItemsSource = mgr.GetAllTasks();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the singleton usable, because a WPF window that has
            // really closed cannot be shown again.
            e.Cancel = true;
            this.Visibility = System.Windows.Visibility.Hidden;
            WindowManager.SharedManager().RemoveWindow(this);
        }

        public void DelayClose()
        {
            //Invoke Close() in main thread after 1 second
            Dispatcher.Delay(1000, () => { Close(); });
        }

        //call this is because the display computed string hasn't changed from UI, you need to force it to update.
        private void RefreshListView()
        {
            if (FTListView.ItemsSource != null)
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(FTListView.ItemsSource);
                if (view != null)
                {
                    //Force to re-compute display strings
                    view.Refresh();
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                // Tag holds the task's ID. The first task with an equal TaskID is cancelled
                // directly rather than through the manager's StopTask, so this click itself starts
                // no other task.
                string taskID = button.Tag as string;
                foreach (FileTransferTask item in FileTransferTaskManager.SharedInstance().GetAllTasks())
                {
                    if (item.TaskID.Equals(taskID))
                    {
                        item.CancelTransfer();
                        break;
                    }
                }
            }
        }
    }
}
