/*
 * Pairs one source item with its destination item and parent folder, recording whether the name
 * already exists there and how that conflict is resolved; ResolveType starts at None.
 */
using Tallenia.DAO.Model;

namespace Tallenia.FileTransfer
{
    public class FileTransferNode
    {
        public FileTransferNode()
        {
            ResolveType = ConflictResolveType.None;
        }

        public Metadata Source { get; set; }
        public Metadata Target { get; set; }
        public Metadata TargetParent { get; set; }
        public bool FileNameExistedInDestination { get; set; }
        public ConflictResolveType ResolveType { get; set; }
    }
}
