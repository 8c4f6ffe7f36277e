using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tallenia.DAO.Model;
using Tallenia.FileTransfer;
using Tallenia.Utils;
using Xunit;

namespace Tallenia.Tests
{
    /// <summary>
    /// The transfer rules that run without WPF. The tasks, the page and the clipboard paste can't:
    /// FileTransferTask holds a WPF Visibility and MoveTask reads Metadata.Thumbnail.
    /// </summary>
    public class FileTransferTests
    {
        /// <summary>
        /// "Keep both" on a conflict: the suffix goes before the extension, or at the end of a name
        /// without one, and counts on past taken names; a free name is kept.
        /// </summary>
        [Theory]
        [InlineData("a.txt", "a-2.txt")]
        [InlineData("README", "README-1")]
        [InlineData(".bashrc", ".bashrc-1")]
        [InlineData("b.txt", "b.txt")]
        public void GetUniqueFileName_AvoidsTakenNames(string name, string expected)
        {
            List<Metadata> contents = new[] { "a.txt", "a-1.txt", "README", ".bashrc" }.Select(n => new Metadata { Name = n }).ToList();

            Assert.Equal(expected, FileTransferUtil.GetUniqueFileName(contents, name));
        }

        /// <summary>
        /// New file or folder names: a plain name is valid, one with a forbidden character is not.
        /// </summary>
        [Theory]
        [InlineData("report.txt", true)]
        [InlineData("a:b.txt", false)]
        [InlineData("what?", false)]
        public void IsValidFileName_RejectsForbiddenCharacters(string name, bool expected)
        {
            Assert.Equal(expected, PathUtil.IsValidFileName(name));
        }

        /// <summary>
        /// The thumbnail queue runs one job at a time: a cancelled job in the middle still lets the
        /// next one start only after the running one ends.
        /// </summary>
        [Fact]
        public async Task SerialTaskQueue_KeepsOrderPastACancelledJob()
        {
            SerialTaskQueue queue = new SerialTaskQueue();
            ManualResetEventSlim release = new ManualResetEventSlim();
            bool firstDone = false;
            CancellationTokenSource cancel = new CancellationTokenSource();
            queue.Enqueue(() => { release.Wait(); firstDone = true; }, CancellationToken.None);
            queue.Enqueue(() => { }, cancel.Token);
            cancel.Cancel();
            var third = queue.Enqueue(() => firstDone, CancellationToken.None);

            Assert.NotSame(third, await Task.WhenAny(third, Task.Delay(300)));
            release.Set();
            Assert.True(await third);
        }
    }
}
