using System;
using System.Windows.Threading;

namespace Tallenia.Utils
{
    public static class DispatcherExtension
    {
        /// <summary>
        /// Runs the action on the dispatcher's thread after the delay.
        /// </summary>
        public static void Delay(this Dispatcher dispatcher, int milliseconds, Action action)
        {
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                action();
            };
            timer.Start();
        }
    }
}
