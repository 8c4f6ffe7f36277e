/*
 * Keeps one shared, observable list of transfer tasks, and starts Pending tasks while the number
 * of Running ones stays below the MaxTransferCount setting. AddTask appends a task and then tries
 * to start one. Each task that gets started receives a completion handler that tries again, so the
 * end of one job pulls in the next. When a successful finish leaves nothing Pending or Running,
 * the transfer window is asked to close after a delay. The window binds to the same collection
 * that GetAllTasks returns, so changes show in its list.
 */
using System;
using System.Collections.ObjectModel;

namespace Tallenia.FileTransfer
{
    internal class FileTransferTaskManager
    {
        /// <summary>
        /// Handed out as-is for binding, so every caller shares this exact instance; adding,
        /// stopping all and scheduling lock on it.
        /// </summary>
        private readonly ObservableCollection<FileTransferTask> tasks = new ObservableCollection<FileTransferTask>();

        private static FileTransferTaskManager instance;
        private static readonly object locker = new object();

        private FileTransferTaskManager()
        {
        }

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two threads that both saw null from each creating one.
        /// </summary>
        public static FileTransferTaskManager SharedInstance()
        {
            if (instance == null)
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        instance = new FileTransferTaskManager();
                    }
                }
            }
            return instance;
        }

        public ObservableCollection<FileTransferTask> GetAllTasks()
        {
            return tasks;
        }

        public void AddTask(FileTransferTask task)
        {
            lock (tasks)
            {
                tasks.Add(task);
            }
            // Runs after the lock is released; RunNextTask takes the same lock again itself.
            RunNextTask();
        }

        /// <summary>
        /// The next Pending task is tried only when the cancelled task was Running; a task in any
        /// other state is just cancelled.
        /// </summary>
        public void StopTask(FileTransferTask task)
        {
            if (task.State == FileTransferState.Running)
            {
                task.CancelTransfer();
                RunNextTask();
            }
            else
            {
                task.CancelTransfer();
            }
        }

        public void StopAllTasks()
        {
            lock (tasks)
            {
                foreach (FileTransferTask item in tasks)
                {
                    if (item.State == FileTransferState.Pending || item.State == FileTransferState.Running)
                    {
                        item.CancelTransfer();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for an empty list, and for a list whose tasks are all in states other than
        /// Pending and Running.
        /// </summary>
        public bool AllTasksCompleted()
        {
            bool allTasksCompleted = true;
            foreach (FileTransferTask item in tasks)
            {
                if (item.State == FileTransferState.Pending || item.State == FileTransferState.Running)
                {
                    allTasksCompleted = false;
                    break;
                }
            }
            return allTasksCompleted;
        }

        /// <summary>
        /// Starts at most one task per call: it finds the first Pending task in list order, starts
        /// it if a slot is free, and stops looking either way.
        /// </summary>
        public void RunNextTask()
        {
            lock (tasks)
            {
                foreach (FileTransferTask task in tasks)
                {
                    if (task.State == FileTransferState.Pending)
                    {
                        if (CanRunMoreTask())
                        {
                            //task complete handler
                            Action<bool> completionAction = (bool succeeded) =>
                            {
                                // Runs when this task finishes. It first tries to fill the freed
                                // slot, and then, only on success with nothing left Pending or
                                // Running, closes the window after a delay. A failed finish leaves
                                // the window open.
                                RunNextTask();
                                if (succeeded)
                                {
                                    if (AllTasksCompleted())
                                    {
                                        FileTransferWindow.SharedInstance().DelayClose();
                                    }
                                }
                            };
                            // Attached before StartTransfer, so the handler is already in place
                            // whatever StartTransfer does.
                            task.AddCompletionHandler(completionAction);
                            task.StartTransfer();
                        }
                        break;
                    }
                }
            }
        }

        private bool CanRunMoreTask()
        {
            bool result = false;
            int runningCount = 0;
            foreach (FileTransferTask item in tasks)
            {
                if (item.State == FileTransferState.Running)
                {
                    runningCount++;
                }
            }
            // Example: with MaxTransferCount 2 and two tasks Running, 2 < 2 fails and nothing
            // starts until one of them ends; a setting of 0 never lets any task start.
            if (runningCount < Tallenia.Properties.Settings.Default.MaxTransferCount)
            {
                result = true;
            }
            return result;
        }
    }
}
