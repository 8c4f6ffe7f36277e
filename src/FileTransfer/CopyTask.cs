using Tallenia.DAO.Model;
using System.Collections.Generic;

namespace Tallenia.FileTransfer
{
    /// <summary>
    /// Copies the selected items into one target folder: MoveTask's transfer, with conflicts,
    /// progress and integrity checks, where every file is copied (on the server when both sides
    /// are the same server) and no source is deleted.
    /// </summary>
    class CopyTask : MoveTask
    {
        public CopyTask(ServerInfo sourceServerInfo, ServerInfo targetServerInfo, List<Metadata> sourceMetadatas, Metadata targetFolderMeta)
            : base(sourceServerInfo, targetServerInfo, sourceMetadatas, targetFolderMeta, true)
        {
        }
    }
}
