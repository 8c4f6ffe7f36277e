using System.ComponentModel;

namespace Tallenia.FileTransfer
{
    /// <summary>
    /// One row of the conflict dialog: a paused task and the conflicting node it currently asks
    /// about. ReslovingNode raises PropertyChanged so the row shows the next node's name.
    /// </summary>
    public class ConflictItem : INotifyPropertyChanged
    {
        private FileTransferNode reslovingNode;

        public FileTransferTask Task { get; set; }

        public FileTransferNode ReslovingNode
        {
            get => reslovingNode;
            set
            {
                reslovingNode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReslovingNode"));
            }
        }

        public bool ApplyToAll { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
