/*
 * Holds one sync pairing between a remote folder and a local folder, with its status, direction,
 * auto-sync flag and free-form string properties; SyncInfoDAO fills and stores it, and
 * GetSyncDBPath places the pairing's own database file inside the local folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Tallenia.DAO.Model;
using static Tallenia.DAO.Model.ServerInfo;

namespace Tallenia.FileTransfer.Sync
{
    /**
     * Item of sync DB.
     */
    public class SyncInfo
    {
        public long syncID;

        public SyncStatus status;
        public ServerInfo remoteServerInfo;
        public Metadata remoteFolderMeta;
        public ServerInfo localServerInfo;
        public Metadata localFolderMeta;
        public DateTime lastSyncTime;
        public SyncDirection syncDirection;
        public bool autoSync;

        private Dictionary<string, string> props = new Dictionary<string, string>();
        
        /// <summary>
        /// Returns the live dictionary, so changes callers make show up in what SaveSyncInfo
        /// writes.
        /// </summary>
        public Dictionary<string, string> Props
        {
            get { return props; }
        }
        
        public string GetPropValue(string key)
        {
            string value;
            try
            {
                // A missing key gives null instead of throwing; a null key makes ContainsKey
                // throw, which the catch also turns into null.
                if (!props.ContainsKey(key)) return null;
                value = props[key];
            }
            catch
            {
                value = null;
            }
            return value;
        }

        public void SetPropValue(string key, string value)
        {
            if (props.ContainsKey(key))
            {
                props[key] = value;
            }
            else
            {
                props.Add(key, value);
            }
        }

        public void RemovePropValue(string key)
        {
            props.Remove(key);
        }

        /// <summary>
        /// SyncInfoDAO reads this back from sync_info with GetInt32 and a cast, so reordering
        /// members changes the meaning of saved rows; the same holds for SyncDirection.
        /// </summary>
        public enum SyncStatus
        {
            Initialized,
            Waiting,
            Running,
            Success,
            Failure,
            Cancelled
        }

        public enum SyncDirection
        {
            TwoWays,
            FromRemoteToLocal,
            FromLocalToRemote
        }

        /// <summary>
        /// Needs localFolderMeta set; only its Path is used.
        /// </summary>
        public string GetSyncDBPath()
        {
            return Path.Combine(localFolderMeta.Path, SyncUtil.SYNC_DB_NAME);
        }
    }
}
