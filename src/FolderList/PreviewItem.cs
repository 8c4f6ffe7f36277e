/*
 * Holds one preview entry as five settable properties: three strings, a text brush and a grid
 * width, with no behaviour.
 */
using ModernWpf.Media.Animation;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Tallenia.FolderList
{
    public class PreviewItem
    {
        public string From { get; set; }
        public string Act { get; set; }
        public string To { get; set; }
        public System.Windows.Media.Brush TextColor { get; set; }
        public double GridWidth { get; set; }
    }
}
