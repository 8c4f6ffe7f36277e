/*
 * Gathers SMB hosts in three stages on a dedicated low-priority thread: the table from
 * Conn.ReadNetbiosCache, the list from Conn.DiscoverByMasterBroser, then a PortDiscovery scan of
 * port 445. The first two stages each deliver their whole list in one callback through
 * DispatchAction; the scan delivers each open host separately. The order of the first two depends
 * on DiscoveryUtil.IsDiscovering, because reading the table waits for that flag to clear. Nothing
 * here removes hosts reported by more than one stage.
 */
using Tallenia.DAO.Model;
using Tallenia.NativeLib;
using Tallenia.Settings;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace Tallenia.Utils.Discovery
{
    class SmbDiscovery
    {
        /// <summary>
        /// Created only after both lists are gathered, so a Cancel before then just sets the flag,
        /// which stops it from being created.
        /// </summary>
        private PortDiscovery portDiscovery = null;
        private bool cancelled = false;

        private IconType _iconType;
        private SmbDiscovery() { }
        public SmbDiscovery(IconType iconType)
        {
            _iconType = iconType;
        }

        public void Cancel()
        {
            this.cancelled = true;
            if (portDiscovery != null)
                portDiscovery.Cancel();
        }

        public void Discover(DiscoveryAction action)
        {
            if (!Properties.Settings.Default.NetworkDiscovery)
                return;

            Thread thread = new Thread(() =>
            {
                try
                {
                    Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                    // While the flag is set, the master query runs first so its results arrive
                    // before the table read starts waiting.
                    if (DiscoveryUtil.IsDiscovering)
                    {
                        GetFromMaster(action);
                        GetFromNbtCache(action);
                    }
                    else
                    {
                        GetFromNbtCache(action);
                        GetFromMaster(action);
                    }

                    // Cancellation is checked only here and in the callback below, not between the
                    // first two stages.
                    if (this.cancelled)
                        return;
          
                    portDiscovery = new PortDiscovery(_iconType, new List<ushort> { 445 });
                    portDiscovery.Discover(new DiscoveryAction((List<DiscoveryInfo> founds) =>
                    {
                        // Drops scan results that reach the UI thread after Cancel.
                        if (this.cancelled)
                            return;

                        action.Invoke(founds);
                    }));
                }
                catch (Exception ex)
                {
                    // The error is logged and the thread ends; a scan already started keeps
                    // running.
                    CommonUtil.LogError(ex);
                }
            });

            thread.Start();

        }

        private void GetFromNbtCache(DiscoveryAction action)
        {
            // Polls every second until the flag clears.
            while (DiscoveryUtil.IsDiscovering)
                Thread.Sleep(1000);
            NbtServerList cache = Conn.ReadNetbiosCache();
            if (cache != null && cache.Length > 0)
                DispatchAction(action, cache);
        }

        private void GetFromMaster(DiscoveryAction action)
        {
            NbtServerList s = Conn.DiscoverByMasterBroser();
            if (s != null && s.Length > 0)
                DispatchAction(action, s);
        }

       

        /// <summary>
        /// Because of BeginInvoke, the list is read and converted later on the UI thread; every
        /// entry gets port 445 and the same icon.
        /// </summary>
        private void DispatchAction(DiscoveryAction action, NbtServerList nbtcache)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                List<DiscoveryInfo> founds = new List<DiscoveryInfo>();
                string iconSource = SettingUtils.IconTypeToResourceSource(_iconType);
                for (int i = 0; i < nbtcache.Length; i++)
                {
                    DiscoveryInfo info = new DiscoveryInfo();
                    info.ComputerName = nbtcache.GetHostName(i);
                    info.IP = nbtcache.GetIP(i);
                    info.Port = 445;
                    info.IconResourceSource = iconSource;
                    founds.Add(info);
                }
                action.Invoke(founds);

            }));
        }
    }
}
