/*
 * Watches single local files for write or security changes and calls back with the remote
 * metadata, folder and server each file belongs to. AddMonitorPath keeps one entry per normalized
 * path in a static map and disables any earlier watcher for that path. RemoveAllMonitors disables
 * every watcher and empties the map. Watcher_Changed finds the entry under the same normalized key
 * and invokes its handler, dropping events less than a second after that file's last call.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using System;
using System.Collections.Generic;
using System.IO;

namespace Tallenia.Services
{
    public class FileSystemMonitor
    {
        public delegate void FileSystemChangedHandler(Metadata meta, Metadata remoteFolder, ServerInfo si);

        private class FSValue
        {
            public string localPath;
            public Metadata meta;
            public Metadata remoteFolder;
            public ServerInfo si;
            public FileSystemChangedHandler handler;
            public FileSystemWatcher watcher;

            /// <summary>
            /// MinValue lets the first change for a file pass the one-second check.
            /// </summary>
            public DateTime lastInvokeHandlerTime = DateTime.MinValue;
        }

        /// <summary>
        /// Keyed by the converted path that Watcher_Changed rebuilds from e.FullPath; every read
        /// and write of the map happens under a lock on it.
        /// </summary>
        private static Dictionary<string, FSValue> map = new Dictionary<string, FSValue>();

        public static void RemoveAllMonitors()
        {
            lock (map)
            {
                foreach (KeyValuePair<string, FSValue> kv in map)
                {
                    var fsv = kv.Value;
                    if (fsv != null && fsv.watcher != null)
                    {
                        fsv.watcher.EnableRaisingEvents = false;
                    }
                }

                map.Clear();
            }
        }

        public static void AddMonitorPath(string localPath, Metadata meta, Metadata remoteFolder, ServerInfo si, FileSystemChangedHandler handler)
        {
            lock (map)
            {
                // The same conversion that Watcher_Changed applies, so both sides agree on the
                // key.
                var path = Utils.PathUtil.ConvertToWindowsPathFormat(localPath);

                // Re-adding a path replaces its entry; the old watcher stops raising events first,
                // so only the new handler fires.
                if (map.ContainsKey(path))
                {
                    var fsv = map[path];
                    if (fsv != null && fsv.watcher != null)
                    {
                        fsv.watcher.EnableRaisingEvents = false;
                    }
                    map.Remove(path);
                }

                var watcher = new FileSystemWatcher();
                watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Security;

                // The watcher watches the parent folder with the file name as its filter, so only
                // that one file is reported.
                watcher.Path = Path.GetDirectoryName(path);
                watcher.Filter = Path.GetFileName(path);

                watcher.Changed += new FileSystemEventHandler(Watcher_Changed);

                var entry = new FSValue();
                entry.watcher = watcher;
                entry.localPath = localPath;
                entry.meta = meta;
                entry.remoteFolder = remoteFolder;
                entry.si = si;
                entry.handler = handler;
                map.Add(path, entry);

                // Enabled last, once the entry is in the map, so the first event finds it.
                watcher.EnableRaisingEvents = true;
            }
        }

        private static void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (e == null || e.FullPath == null)
            {
                return;
            }

            var key = Utils.PathUtil.ConvertToWindowsPathFormat(e.FullPath);
            // Watcher events arrive on pool threads while AddMonitorPath and RemoveAllMonitors may
            // change the map, so the lookup takes the lock; the handler runs outside it.
            FSValue fsv = null;
            lock (map)
            {
                if (e.ChangeType == WatcherChangeTypes.Changed && map.ContainsKey(key))
                {
                    fsv = map[key];
                }
            }
            if (fsv != null && fsv.handler != null)
            {
                // One save can raise several Changed events, so calls less than a second apart are
                // dropped; events at 0.0 s, 0.3 s and 1.2 s call the handler at 0.0 s and 1.2 s.
                if (DateTime.Now.Subtract(fsv.lastInvokeHandlerTime).TotalSeconds >= 1)
                {
                    // Stamped before the handler runs, so the one-second window counts from when
                    // the call starts.
                    fsv.lastInvokeHandlerTime = DateTime.Now;
                    fsv.handler.Invoke(fsv.meta, fsv.remoteFolder, fsv.si);
                }
                else
                {
                    Utils.CommonUtil.LogDebug("Ignore too quickly changes");
                }
            }
        }
    }
}
