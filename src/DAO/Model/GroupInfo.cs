/*
 * Describes named groups of list entries. Each GroupItem wraps either a ServerInfo or a Favorite
 * and derives its title, icon and tooltip from whichever is set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Tallenia.Utils;

namespace Tallenia.DAO.Model
{
    public class GroupInfo
    {
        /// <summary>
        /// Fixed group IDs, compared against GroupID to tell the groups apart.
        /// </summary>
        public const string FAVORITES_GROUP_ID = "Favorites";
        public const string LOCAL_GROUP_ID = "Local";
        public const string CONNECTIONS_GROUP_ID = "Connections";

        public string GroupID { get; set; }
        public string GroupName { get; set; }
        public List<GroupItem> Items { get; set; }
        // 是否选中
        public bool Selected { get; set; } = false;
    }

    /// <summary>
    /// Each constructor sets only one source. Title, Icon and Tooltip check ServerInfo first, so an
    /// item given both through the setters shows as the server.
    /// </summary>
    public class GroupItem : INotifyPropertyChanged
    {
        private Visibility bottomlineVisibility = Visibility.Hidden;

        public GroupItem(Favorite favorite)
        {
            this.Favorite = favorite;
        }

        public GroupItem(ServerInfo serverInfo)
        {
            this.ServerInfo = serverInfo;
        }

        public string Title
        {
            get
            {
                if (this.ServerInfo != null)
                {
                    return this.ServerInfo.DisplayName;
                }
                if (this.Favorite != null)
                {
                    return this.Favorite.Name;
                }
                // An item with neither source yields an empty title and a null icon.
                return "";
            }
        }

        public ImageSource Icon
        {
            get
            {
                if (this.ServerInfo != null)
                {
                    return this.ServerInfo.Icon;
                }
                if (this.Favorite != null)
                {
                    return this.Favorite.Icon;
                }
                return null;
            }
        }

        public ServerInfo ServerInfo { get; set; }
        public Favorite Favorite { get; set; }
        /// <summary>
        /// Only this property raises PropertyChanged, so changes to Title, Icon, Tooltip or
        /// Selected are not announced to bindings.
        /// </summary>
        public Visibility BottomLineVisibility { 
            get {  return bottomlineVisibility; }
            set
            {
                bottomlineVisibility = value;
                OnPropertyChanged("BottomLineVisibility");
            }
        }
        public bool Selected { get; set; }
        public string Tooltip
        {
            get
            {
                string result = null;
                if (this.ServerInfo != null)
                {
                    result = this.ServerInfo.DisplayName;
                }
                else if (this.Favorite != null && this.Favorite.ServerInfo != null)
                {
                    // For a favorite, the tooltip is the localized favorites_tooltip template with
                    // the owning server's display name as {0}. A favorite without ServerInfo gets
                    // an empty tooltip.
                    result = string.Format(LocalizationUtil.GetString("favorites_tooltip"), this.Favorite.ServerInfo.DisplayName);
                }
                else
                {
                    result = "";
                }
                return result;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
