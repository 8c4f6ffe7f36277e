/*
 * Seeds the favorites on first run. InitializeApp reads the local server record and stores a
 * local-protocol favorite for each well-known folder in a fixed order. It then sets the
 * InitializedApp setting that IsInitialized reports, so callers can skip seeding on later
 * launches.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.FileTransfer;
using Tallenia.Utils;
using System;

namespace Tallenia
{
    public class Initialization
    {
        public static void InitializeApp()
        {
            ServerInfo localServer = new ServerInfoDAO().GetLocalServerInfo();

            // NearbyDrop also points at the home folder, and sort IDs 1 to 7 fix the favorites'
            // relative order.
            SaveFavorite(FavoriteType.NearbyDrop, PathUtil.HomeFolderPath()!, 1, localServer);
            SaveFavorite(FavoriteType.Home, PathUtil.HomeFolderPath()!, 2, localServer);
            SaveFavorite(FavoriteType.Desktop, PathUtil.DesktopFolderPath()!, 3, localServer);
            SaveFavorite(FavoriteType.Downloads, PathUtil.DownloadFolderPath()!, 4, localServer);
            SaveFavorite(FavoriteType.Documents, PathUtil.DocumentsFolderPath()!, 5, localServer);
            SaveFavorite(FavoriteType.Pictures, PathUtil.PicturesFolderPath()!, 6, localServer);
            SaveFavorite(FavoriteType.Synced, FileTransfer.Sync.SyncUtil.GetSyncBaseFolderPath(), 7, localServer);

            // The flag is set only after all seven saves return, so an exception in any save
            // leaves it unset.
            SettingsInDB.Default.InitializedApp = true;
        }

        public static bool IsInitialized()
        {
            return SettingsInDB.Default.InitializedApp;
        }

        private static void SaveFavorite(FavoriteType favType, string folderPath, int sortID, ServerInfo si)
        {
            // The null-forgiving operators at the call sites only silence warnings, so a helper
            // that returns null skips its favorite here and leaves that sort ID unused.
            if (folderPath != null)
            {
                Metadata folderMetadata = Metadata.GenerateLocalMetadata(folderPath, true);

                Favorite favorite = new Favorite()
                {
                    Metadata = folderMetadata,
                    ServerID = si.ServerID,
                    ProtocolType = ProtocolType.Local,
                    SortID = sortID,
                    Type = favType
                };

                FavoriteDAO favoriteDAO = new FavoriteDAO();
                favoriteDAO.FavoriteItem(favorite, si);
            }
        }
    }
}
