/*
 * Probes every address from NetworkUtil.GenerateLanIPRange on each configured TCP port in the
 * background and reports each address that accepts a connection. Discover starts all connection
 * attempts at once, then keeps waiting up to a second for any one of them to finish, removing each
 * finished attempt from the pending list. A successful connection is closed at once and turned
 * into a one-item DiscoveryInfo list, which is passed to the callback on the WPF dispatcher.
 * Cancel sets a flag that the loops check while starting and while waiting. Host names come from
 * LookupServerName, which loads a NetBIOS table once per instance and falls back to the IP.
 */
using Tallenia.DAO.Model;
using Tallenia.NativeLib;
using Tallenia.Settings;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Tallenia.Utils.Discovery
{
    class PortDiscovery
    {
        /// <summary>
        /// Set by Cancel from another thread and read by the background task; nothing here clears
        /// it again.
        /// </summary>
        private bool cancelled = false;
        /// <summary>
        /// Loaded on the first lookup and reused for all later lookups; it stays null, and is
        /// reloaded next time, if the read returns null.
        /// </summary>
        private NbtServerList _nbtcache = null;

        private List<ushort> _ports;
        private IconType _iconType;
        private PortDiscovery() { }
        /// <summary>
        /// The list is iterated once per address, so an empty list starts no attempts.
        /// </summary>
        public PortDiscovery(IconType iconType, List<ushort> ports)
        {
            _ports = ports;
            _iconType = iconType;
        }

        public void Cancel()
        {
            this.cancelled = true;
        }

        public void Discover(DiscoveryAction action)
        {
            // With the setting off, the callback is never invoked.
            if (!Properties.Settings.Default.NetworkDiscovery)
                return;

            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                    string iconSource = SettingUtils.IconTypeToResourceSource(_iconType);
                    List<string> lanIps = NetworkUtil.GenerateLanIPRange();
                    // Each tuple holds the client, its pending connect, the address and the port,
                    // so a finished task's index leads back to its address and port.
                    List<Tuple<TcpClient, Task, string, ushort>> tasks = new List<Tuple<TcpClient, Task, string, ushort>>();
                    
                    for (int i = 0; i < lanIps.Count; i ++)
                    {
                        foreach (ushort port in _ports)
                        {
                            TcpClient client = new TcpClient();
                            try
                            {
                                if (this.cancelled)
                                    return;

                                // Every attempt is started before any is awaited: for example, 254
                                // addresses and two ports give 508 pending connects.
                                Task task = client.ConnectAsync(lanIps[i], port);
                                if (task != null)
                                    tasks.Add(new Tuple<TcpClient, Task, string, ushort>(client, task, lanIps[i], port));
                            }
                            catch (Exception ex)
                            {
                                // A failure to start one attempt is logged, and the scan goes on
                                // with the next.
                                CommonUtil.LogDebug(ex.Message);
                            }
                        }
                    }

                    // Each pass removes at most one entry, so the loop ends once every attempt has
                    // finished, or on cancel.
                    while (tasks.Count > 0)
                    {
                        try
                        {
                            // Rebuilt on every pass because RemoveAt shifts indices; waitTasks[i]
                            // always matches tasks[i], which is how id is mapped back.
                            Task[] waitTasks = new Task[tasks.Count];
                            for (int i = 0; i < tasks.Count; i++)
                            {
                                // On cancel each pending client is disposed, and the return below
                                // ends the scan without further callbacks.
                                if (this.cancelled)
                                {
                                    try
                                    {
                                        tasks[i].Item1.Dispose();
                                    }
                                    catch
                                    {

                                    }
                                }
                                else
                                {
                                    waitTasks[i] = tasks[i].Item2;
                                }
                            }

                            if (this.cancelled)
                                return;

                            // Returns -1 after 1000 ms with nothing finished, so the loop comes
                            // round again and rechecks cancellation.
                            int id = Task.WaitAny(waitTasks, 1000);
                            if (id >= 0)
                            {
                                TcpClient client = tasks[id].Item1;
                                string ip = tasks[id].Item3;
                                ushort port = tasks[id].Item4;
                                tasks.RemoveAt(id);

                                // A refused or failed connect leaves Connected false, so that
                                // entry is dropped without a report.
                                if (client.Connected)
                                {
                                    // The socket only tests whether the port is open and is closed
                                    // before the name lookup.
                                    client.Close();
                                    DiscoveryInfo info = new DiscoveryInfo();
                           

                                    info.IconResourceSource = iconSource;
                                    info.IP = ip;
                                    // May block on the first call while the NetBIOS table is
                                    // loaded; this runs on the scan thread.
                                    info.ComputerName = LookupServerName(ip);
                                    info.Port = port;
                                    List<DiscoveryInfo> founds = new List<DiscoveryInfo>();
                                    founds.Add(info);
                                    // BeginInvoke does not wait, so the scan continues while the
                                    // UI thread runs the callback.
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        action.Invoke(founds);


                                    }));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CommonUtil.LogDebug(ex.Message);
                        }
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Returns the host name recorded for ip, or ip itself when ip is null, the setting is off,
        /// the table is empty, nothing matches or an error occurs.
        /// </summary>
        private string LookupServerName(string ip)
        {
            if (ip == null || !Properties.Settings.Default.NetworkDiscovery)
                return ip;

            try
            {
                if (_nbtcache == null)
                {
                    // The table is read only after DiscoveryUtil.IsDiscovering clears, polling
                    // every 2 s.
                    while (DiscoveryUtil.IsDiscovering)
                        Thread.Sleep(2000);
                    _nbtcache = Conn.ReadNetbiosCache();
                }

                // Linear search with ordinal string equality; the first matching entry's name
                // wins.
                if (_nbtcache != null && _nbtcache.Length > 0)
                {
                    for (int i = 0; i < _nbtcache.Length; i ++)
                    {
                        string cachedIp = _nbtcache.GetIP(i);
                        if (ip.Equals(cachedIp))
                        {
                            //here we found a match
                            return _nbtcache.GetHostName(i);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex.Message);
            }
            return ip;
        }
    }
}
