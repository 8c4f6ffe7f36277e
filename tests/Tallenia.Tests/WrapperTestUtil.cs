using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Tallenia.DAO.Model;
using Tallenia.Wrappers;
using Xunit;

namespace Tallenia.Tests
{
    /// <summary>
    /// What the wrapper tests share: a search handler, listing and creating folders with a check,
    /// ranged reads and seeded random file contents.
    /// </summary>
    internal static class WrapperTestUtil
    {
        /// <summary>
        /// Gathers what a search finds; with a Key, only the items whose names contain it.
        /// </summary>
        public class NameSearch : ISearchHandler
        {
            public string Key;
            public List<Metadata> Found = new List<Metadata>();
            public Task<bool> FoundItemsAsync(List<Metadata> items) { Found.AddRange(items); return Task.FromResult(true); }
            public Metadata FilterMetadata(Metadata metadata) { return Key == null || metadata.Name.Contains(Key) ? metadata : null; }
            public bool ShouldCancelSearch() { return false; }
        }

        /// <summary>
        /// The folder's contents; the listing must succeed (the message is the exception, or the text
        /// a wrapper gives back in Data).
        /// </summary>
        public static async Task<List<Metadata>> List(IWrapper wp, Metadata folder)
        {
            ResultType rt = await wp.ContentsOfDirectoryAsync(folder);
            Assert.True(rt.Success, rt.Exception?.ToString() ?? rt.Data as string);
            return (List<Metadata>)rt.Data;
        }

        public static async Task<Metadata> NewFolder(IWrapper wp, Metadata parent, string name)
        {
            ResultType rt = await wp.CreateFolderAsync(parent, name);
            Assert.True(rt.Success, rt.Exception?.ToString());
            return (Metadata)rt.Data;
        }

        /// <summary>
        /// Reads count bytes from pos, as StreamHttpServer does: each read may give fewer bytes.
        /// </summary>
        public static byte[] Read(IContentStreamReader reader, long pos, int count)
        {
            MemoryStream ms = new MemoryStream();
            while (ms.Length < count)
            {
                byte[] part = reader.ReadSomeData(pos + ms.Length, count - ms.Length);
                if (part == null || part.Length == 0)
                {
                    break;
                }
                ms.Write(part, 0, part.Length);
            }
            return ms.ToArray();
        }

        public static byte[] RandomBytes(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// length bytes seeded with length, so that the same size gives the same bytes again.
        /// </summary>
        public static byte[] RandomBytes(int length)
        {
            return RandomBytes(length, length);
        }

        /// <summary>
        /// A new local file of size RandomBytes(size), in a folder of its own.
        /// </summary>
        public static Metadata LocalFile(string name, int size)
        {
            string path = Path.Combine(TestEnvironment.NewTempDir("up"), name);
            File.WriteAllBytes(path, RandomBytes(size));
            return Metadata.GenerateLocalMetadata(path, false);
        }
    }
}
