using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace ShellLib
{
    /// <summary>
    /// COM-visible with a fixed GUID so the shell can call this class through IFolderFilter.
    /// </summary>
    [ComVisible(true),
     Guid("3766C955-DA6F-4fbc-AD36-311E342EF180")]
    public class FilterByExtension : IFolderFilter
    {
        /// <summary>
        /// Extensions without the leading dot, matched in any case. Must be set before the shell
        /// enumerates, since ShouldShow reads its Length.
        /// </summary>
        public string[] ValidExtension;

        // return S_OK to include the item into the enumeration
        // return S_FALSE to exclude it
        public int ShouldShow(object psf, IntPtr pidlFolder, IntPtr pidlItem)
        {
            var ishf = (IShellFolder)psf;
            ShellApi.STRRET str;

            // Get parsing name of each file in directory
            ishf.GetDisplayNameOf(pidlItem, (uint)SHGNO.SHGDN_FORPARSING, out str);

            string dirItem;
            ShellApi.StrRetToBSTR(ref str, IntPtr.Zero, out dirItem);

            // Filter Directories
            IntPtr[] pidl = { pidlItem };
            // In/out value: on input it names the attribute to query, and on return it holds only
            // the queried attributes that apply.
            uint pdwAttribute = (uint)SFGAO.FOLDER;
            
            ishf.GetAttributesOf(1, pidl, ref pdwAttribute);
            // Folders are always shown, whatever their extension.
            if ((pdwAttribute & (uint)SFGAO.FOLDER) == (uint)SFGAO.FOLDER)
                return 0;

            // Filter files by extension
            for (var i = 0; i < ValidExtension.Length; i++)
                if (dirItem.ToUpper().EndsWith("." + ValidExtension[i].ToUpper()))
                    return 0;
            // Not ok
            return 1;
        }

        public int GetEnumFlags(object psf, IntPtr pidlFolder, IntPtr phwnd,
                                out uint pgrfFlags)
        {
            // Both folders and files are enumerated, and ShouldShow decides each item.
            pgrfFlags = (uint)(SHCONTF.FOLDERS | SHCONTF.NONFOLDERS);
            return 0; // S_OK
        }
    }
}
