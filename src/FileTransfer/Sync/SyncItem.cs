/*
 * Pairs one local folder's metadata with its remote counterpart, as two public fields the
 * constructor sets.
 */
using Tallenia.DAO.Model;

namespace Tallenia.FileTransfer.Sync
{
    class SyncItem
    {
        public Metadata localFolderMeta;
        public Metadata remoteFolderMeta;

        public SyncItem(Metadata localMeta, Metadata remoteMeta)
        {
            this.localFolderMeta = localMeta;
            this.remoteFolderMeta = remoteMeta;
        }
    }
}
