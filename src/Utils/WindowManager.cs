/*
 * Keeps the application's open windows in one shared instance and ties the app's lifetime to that
 * list. Adding the first window starts background NetBIOS discovery, and removing the last one
 * stops discovery, native code, both stream servers and the WPF application. Adds and removes run
 * under a single lock, so the start and exit checks see a consistent count.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Tallenia.NativeLib;
using Tallenia.Servers;
using Tallenia.Utils.Discovery;

namespace Tallenia.Utils;

public class WindowManager
{
    private static WindowManager? _Instance;
    private readonly List<Window> windows = [];

    private readonly object oplock = new();

    public static WindowManager SharedManager()
    {
        if (_Instance == null) _Instance = new WindowManager();

        return _Instance;
    }

    private void InitApp()
    {
        // 在后台搜索网络内网中开启的服务器
        DiscoveryUtil.DiscoveryNetbiosInBackground();
    }

    private void ExitApp()
    {
        try
        {
            DiscoveryUtil.AbortBackgroundThread();
            NativeUtils.ExitApplication();
            StreamHttpServer.GetStreamHttpServerForPlayerInstance().StopServer();
            StreamHttpServer.GetStreamHttpServerForThumbnailInstance().StopServer();
            Application.Current.Shutdown();
        }
        finally
        {
            // Runs even if a shutdown step throws, so the process still ends.
            Environment.Exit(0);
        }
    }

    public List<Window> Windows()
    {
        return windows;
    }

    public void ReloadAllMainWindow()
    {
        ThreadUtil.RunOnMainThread(() =>
        {
            foreach (var win in windows)
                if (win is MainWindow)
                {
                    var mainwin = win as MainWindow;
                    if (mainwin != null)
                        mainwin.Reload();
                }
        });
    }

    public void AddWindow(Window win)
    {
        if (win == null) return;
        lock (oplock)
        {
            if (!windows.Contains(win))
            {
                windows.Add(win);
                // A window already in the list is ignored, so only the first distinct window added
                // starts discovery.
                if (windows.Count == 1) InitApp();
            }
        }
    }

    public void RemoveWindow(Window win)
    {
        if (win == null) return;
        lock (oplock)
        {
            windows.Remove(win);
            // Removing the last window ends the process from inside the lock.
            if (windows.Count <= 0) ExitApp();
        }
    }
}
