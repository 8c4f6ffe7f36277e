/*
 * Queues an action, without waiting for it, either onto the WPF dispatcher's UI thread or onto the
 * thread pool.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Tallenia.Utils;

public class ThreadUtil
{
    public static void RunOnMainThread(Action action)
    {
        Application.Current.Dispatcher.BeginInvoke(action);
    }

    public static void RunOnBackgroundThread(Action action)
    {
        Task.Run(() =>
        {
            action();
        });
    }
}
