/*
 * Extends IWrapper with a cancellable copy of a server file, from a given byte position to its
 * end, into a stream.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Tallenia.DAO.Model;

namespace Tallenia.Wrappers.Utils
{
    interface IProxyStreamWrapper : IWrapper
    {
        Task<bool> ReadDataFromPosToEndAsync(Metadata serverFile, long fromPos, Stream writeToStream, CancellationToken cancellationToken);
    }
}
