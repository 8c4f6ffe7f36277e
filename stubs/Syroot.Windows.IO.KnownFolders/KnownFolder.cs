// Stand-in for the Syroot.Windows.IO.KnownFolders package (not served), written for this project:
// only the known folders PathUtil asks for, under the user's profile folder.
using System;
using System.IO;

namespace Syroot.Windows.IO
{
    public enum KnownFolderType
    {
        Desktop,
        Documents,
        Downloads,
        Pictures,
    }

    public class KnownFolder
    {
        private readonly KnownFolderType type;

        public KnownFolder(KnownFolderType type)
        {
            this.type = type;
        }

        public string Path
        {
            get
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                switch (type)
                {
                    case KnownFolderType.Desktop:
                        return OrUnder(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), home, "Desktop");
                    case KnownFolderType.Documents:
                        return OrUnder(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), home, "Documents");
                    case KnownFolderType.Pictures:
                        return OrUnder(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), home, "Pictures");
                    // Downloads is always the Downloads folder under the profile in this stub,
                    // while the package returns the folder the shell has registered for Downloads,
                    // which can be moved elsewhere.
                    default:
                        return System.IO.Path.Combine(home, "Downloads");
                }
            }
        }

        private static string OrUnder(string path, string home, string name)
        {
            return string.IsNullOrEmpty(path) ? System.IO.Path.Combine(home, name) : path;
        }
    }
}
