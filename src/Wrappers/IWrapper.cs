/*
 * Defines the contract each storage backend implements: listing, transfers, file operations,
 * thumbnails and recursive search. All of these work on Metadata and mostly return
 * Task<ResultType>. It also covers cancellation, stream reading and search callbacks.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tallenia.DAO.Model;
using Tallenia.Wrappers.Utils;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// Reports the bytes finished out of the total bytes.
    /// </summary>
    public delegate void ProgressCallback(long finishedBytes, long totalBytes);

    /// <summary>
    /// Receives search results through FoundItemsAsync, can adjust each item through
    /// FilterMetadata, and signals a stop through ShouldCancelSearch.
    /// </summary>
    public interface ISearchHandler
    {
        Task<bool> FoundItemsAsync(List<Metadata> items);
        Metadata FilterMetadata(Metadata metadata);
        bool ShouldCancelSearch();
    }

    public interface IContentStreamReader
    {
        long ContentLength();
        /// <summary>
        /// Takes a start position and a maximum count on every call instead of keeping a read
        /// cursor.
        /// </summary>
        byte[] ReadSomeData(long fromPos, long maxReadCount);
        void Close();
    }

    public interface IWrapper
    {
        void CancelOperation();
        bool IsCancellationRequested { get; }

        Metadata GetRootFolderMetadata();

        IContentStreamReader GetContentStreamReader(Metadata metadata);

        Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta);
        Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta);

        Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName);

        Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress);
        Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress);

        Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName);
        Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList);

        Task<ResultType> CopyFileAsync(Metadata from, Metadata toParentFolder, ProgressCallback progress);

        Task<ResultType> MoveFileOrFolderAsync(Metadata  from, Metadata  toParentFolder);
        /// <summary>
        /// Takes the target as a Metadata rather than as a bare name.
        /// </summary>
        Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata  to);

        Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath);

        Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler);
    }
}
