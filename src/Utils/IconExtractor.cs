using System.Drawing;
using System.IO;
using System.Windows.Media;
using Tallenia.DAO.Model;

namespace Tallenia.Utils
{
    public static class IconExtractor
    {
        /// <summary>
        /// The shell's default icon for a folder or for the item's file type, frozen so that it can be used from any thread.
        /// </summary>
        public static ImageSource GetDefaultThumbnail(Metadata meta)
        {
            Icon icon;
            if (meta.IsDir)
            {
                icon = SystemIcons.GetStockIcon(StockIconId.Folder, StockIconOptions.Default);
            }
            else
            {
                // A file of that extension is needed for the shell to tell its icon.
                string sample = Path.Combine(PathUtil.TempFolder, "icon" + Path.GetExtension(meta.Name));
                if (!File.Exists(sample))
                {
                    File.WriteAllBytes(sample, new byte[0]);
                }
                icon = Icon.ExtractAssociatedIcon(sample);
            }
            ImageSource source = icon.ToImageSource();
            source?.Freeze();
            return source;
        }
    }
}
