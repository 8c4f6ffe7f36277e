/*
 * Abstract base for one transfer job that the task manager queues and the transfer window lists.
 * Subclasses implement StartTransfer, ResumeTransfer and CancelTransfer and fill the nodes list.
 * The conflict dialog reads Nodes to find names that already exist, and calls ResumeTransfer once
 * they are answered. Only Title, Description, Progress and ProgressBarVisibility raise
 * PropertyChanged, so these are the only properties a bound list row refreshes on. Completion
 * callbacks collect in completionHandlers, and nothing in this class invokes them.
 */
using Tallenia.DAO.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Tallenia.FileTransfer
{
    /// <summary>
    /// Model for managing file transfer task, includes copy, move and upload/download
    /// </summary>
    public abstract class FileTransferTask : INotifyPropertyChanged, IFileTransferTask
    {
        #region Private Fields

        /// <summary>
        /// Set by subclasses; the window's cancel button and the conflict dialog both find tasks by
        /// comparing this value.
        /// </summary>
        protected string taskID;
        protected List<FileTransferNode> nodes = new List<FileTransferNode>();
        /// <summary>
        /// Each receives the success flag. The manager adds one that starts the next pending task,
        /// and the drop handlers add one that forwards the result to their callers.
        /// </summary>
        protected List<Action<bool>> completionHandlers = new List<Action<bool>>();

        private string title;
        private string description;
        private double progress;
        private Visibility progressBarVisibility;

        #endregion Private Fields

        #region Protected Constructors

        protected FileTransferTask()
        {
        }

        #endregion Protected Constructors

        #region Public Properties

        public string TaskID => taskID;

        public ServerInfo SourceServerInfo { get; set; }
        public ServerInfo TargetServerInfo { get; set; }
        public List<Metadata> SourceMetas { get; set; }
        public Metadata TargetFolderMeta { get; set; }
        /// <summary>
        /// The manager starts only Pending tasks and counts Running ones against its limit; nothing
        /// in this class changes the state.
        /// </summary>
        public FileTransferState State { get; set; }
        public FileConflict Conflict { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public List<FileTransferNode> Nodes => nodes;

        public string Title
        {
            get => title;
            set
            {
                title = value;
                OnPropertyChanged("Title");
            }
        }

        public ImageSource Thumbnail { get; set; }

        public string Description
        {
            get => description;
            set
            {
                description = value;
                OnPropertyChanged("Description");
            }
        }

        public double Progress
        {
            get => progress;
            set
            {
                progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public Visibility ProgressBarVisibility
        {
            get => progressBarVisibility;
            set
            {
                progressBarVisibility = value;
                OnPropertyChanged("ProgressBarVisibility");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Public Properties

        #region Public Methods

        public abstract void StartTransfer();

        public abstract void ResumeTransfer();

        public abstract void CancelTransfer();

        /// <summary>
        /// A null handler is dropped, so callers need not check for it; adding the same handler
        /// twice keeps both copies.
        /// </summary>
        public void AddCompletionHandler(Action<bool> handler)
        {
            if (handler != null)
            {
                completionHandlers.Add(handler);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// The null-conditional call means nothing is raised until some view subscribes.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        #endregion Private Methods
    }
}
