/*
 * Runs one NetBIOS discovery pass on a background thread through Conn.DiscoverAndCacheByNetbios,
 * which caches the servers it finds so they can later be read with Conn.ReadNetbiosCache. The
 * static IsDiscovering flag keeps a second call from starting another pass while one is running.
 * bgthread holds the running thread so AbortBackgroundThread can stop it, and the thread clears
 * both the flag and the field when it ends.
 */
using Tallenia.NativeLib;
using System;
using System.Threading;

namespace Tallenia.Utils.Discovery
{
    class DiscoveryUtil
    {
        public static bool IsDiscovering = false;

        static Thread bgthread;

        public static void DiscoveryNetbiosInBackground()
        {
            if (IsDiscovering)
            {
                return;
            }
            IsDiscovering = true;

            CommonUtil.LogDebug("Begin NBT Discoving");
            bgthread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    //主动启用LibDiscovery探测网络内存在的NetBIOS协议的服务器

                    Conn.DiscoverAndCacheByNetbios();

                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                finally
                {
                    // Cleared in finally so a pass that throws still lets a later call start a new
                    // one.
                    IsDiscovering = false;
                    CommonUtil.LogDebug("End NBT Discoving");
                    bgthread = null;
                }
            }));

            bgthread.Start();

        }

        public static void AbortBackgroundThread()
        {
            if (bgthread != null)
            {
                try
                {
                    // Any exception from aborting is swallowed so the caller's shutdown sequence
                    // carries on.
                    bgthread.Abort();
                }
                catch { }
            }
        }

        static void PrintNbtCache()
        {
            try
            {
                NbtServerList serverlist = Conn.ReadNetbiosCache();
                for (int i = 0; i < serverlist.Length; i++)
                {
                    string ip = serverlist.GetIP(i);
                    string hostname = serverlist.GetHostName(i);
                    CommonUtil.LogDebug("\t{0} -> {1}", hostname, ip);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

    }
}
