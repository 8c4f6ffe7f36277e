using Tallenia.FileTransfer.Sync;
using Tallenia.Purchase;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Tallenia.FileTransfer.Worker
{
    /// <summary>
    /// A single shared queue that runs transfer tasks one at a time. Each finished task starts the
    /// next waiting one. It also drives automatic sync for purchased users through a
    /// DispatcherTimer.
    /// </summary>
    public class BackgroundWorker
    {
        private static readonly object locker = new object();
        private static BackgroundWorker instance = null;
        private List<FileTransferTask> tasks = new List<FileTransferTask>();
        private DispatcherTimer timer;

        /// <summary>
        /// Locking with a second null check makes sure that only one instance is created when
        /// several threads ask at once.
        /// </summary>
        public static BackgroundWorker SharedInstance()
        {
            if (instance == null)
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        instance = new BackgroundWorker();
                    }
                }
            }
            return instance;
        }

        private BackgroundWorker()
        {
        }

        // Runs the sync tasks now and then repeatedly at the configured interval
        public void RunAndScheduleTasks()
        {
            if (!PurchaseUtil.IsPurchased())
            {
                CommonUtil.LogDebug("[AutoSync] Only Pro user can sync files automatically.");
                return;
            }

            RunSyncInstances();

            // Every main window calls this, so the previous timer is stopped and only one ticks.
            timer?.Stop();
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += DispatcherTimer_Tick;
            // FileSyncInterval is in minutes. If it is 0 the DispatcherTimer is given a zero
            // interval.
            dispatcherTimer.Interval = new TimeSpan(0, Properties.Settings.Default.FileSyncInterval, 0);
            dispatcherTimer.Start();
            timer = dispatcherTimer;
        }

        /// <summary>
        /// Applies a changed interval. It reuses the existing timer, or creates one that has not
        /// yet been run, and starts counting the interval again from now.
        /// </summary>
        public void RescheduleTasks()
        {
            if (!PurchaseUtil.IsPurchased())
            {
                CommonUtil.LogDebug("[AutoSync] Only Pro user can sync files automatically.");
                return;
            }

            if (timer == null)
            {
                DispatcherTimer dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += DispatcherTimer_Tick;
                timer = dispatcherTimer;
            }
            if (timer.IsEnabled)
            {
                timer.Stop();
            }
            timer.Interval = new TimeSpan(0, Properties.Settings.Default.FileSyncInterval, 0);
            timer.Start();
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            RunSyncInstances();
        }

        private void RunSyncInstances()
        {
            // No sync tasks are queued while any task is waiting or running, so one tick never
            // stacks a second copy of a sync.
            if (!HasRunningTasks())
            {
                var syncInfoDAO = new SyncInfoDAO();
                var syncInfos = syncInfoDAO.GetAllSyncInfo();

                foreach (var syncInfo in syncInfos)
                {
                    if (syncInfo.status != SyncInfo.SyncStatus.Waiting
                        && syncInfo.status != SyncInfo.SyncStatus.Running
                        && syncInfo.remoteServerInfo != null
                        && syncInfo.autoSync)
                    {
                        CommonUtil.LogDebug("Enqueue background sync task: " + syncInfo.localFolderMeta.Name);
                        // Stored so that "Sync now" and the next tick leave a queued sync alone.
                        syncInfo.status = SyncInfo.SyncStatus.Waiting;
                        syncInfoDAO.UpdateSyncStatus(syncInfo);
                        var syncTask = new SyncTask(syncInfo);
                        AddTask(syncTask);
                    }
                }
            }
        }

        public void AddTask(FileTransferTask task)
        {
            lock (tasks)
            {
                tasks.Add(task);
            }

            RunNextTask();
        }

        /// <summary>
        /// Starts only the first task found in the Waiting state, and none while a task is still
        /// running (tasks start in list order, so a running one comes before any waiting one). The
        /// handler it adds starts the next one when this one completes, so tasks run in sequence.
        /// A task that never completes holds up the queue.
        /// </summary>
        public void RunNextTask()
        {
            lock (tasks)
            {
                foreach (var task in tasks)
                {
                    if (task.State == FileTransferState.Running)
                    {
                        break;
                    }
                    if (task.State == FileTransferState.Waiting)
                    {
                        Action<bool> handler = (succeeded) =>
                        {
                            RunNextTask();
                        };
                        task.AddCompletionHandler(handler);

                        task.StartTransfer();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Hands back the live list, not a copy. Callers that walk it while AddTask runs on another
        /// thread can hit a changed-collection error.
        /// </summary>
        public List<FileTransferTask> GetAllTasks()
        {
            return tasks;
        }

        private bool HasRunningTasks()
        {
            bool hasRunnings = false;
            foreach (var task in tasks)
            {
                if (task.State == FileTransferState.Waiting || task.State == FileTransferState.Running)
                {
                    hasRunnings = true;
                    break;
                }
            }
            return hasRunnings;
        }
    }
}
