/*
 * Defines transfer states, conflict choices, and the start, resume and cancel contract for
 * transfer tasks.
 */
namespace Tallenia.FileTransfer
{
    public enum FileTransferState
    {
        Waiting,
        Running,
        Completed,
        Cancelled,
        Failure,
        /// <summary>
        /// An alias of Waiting with the same value, 0.
        /// </summary>
        Pending = Waiting,
    }

    public enum FileConflict
    {
        None,
        Replace,
        KeepBoth,
        Skip,
    }

    public enum ConflictResolveType
    {
        None,
        Skip,
        KeepBoth,
        Overwrite,
    }

    public interface IFileTransferTask
    {
        void StartTransfer();
        void ResumeTransfer();
        void CancelTransfer();
    }
}
