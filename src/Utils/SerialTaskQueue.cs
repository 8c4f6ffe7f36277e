/*
 * Runs queued work strictly one item after another. Each new item is chained, under a lock, as a
 * continuation of the previous one, for both synchronous and async delegates. Only the latest task
 * is remembered, through a weak reference.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenia.Utils
{
    /*
     * https://stackoverflow.com/questions/30038164/running-queue-of-async-tasks-awaiting-for-result-in-c-sharp
     */
    public class SerialTaskQueue
    {
        public Task Enqueue(Action action, CancellationToken cancelToken)
        {
            // Wrapped as a Func<bool> so it shares the generic path.
            return Enqueue(() => { action(); return true; }, cancelToken);
        }
        public Task<T> Enqueue<T>(Func<T> function, CancellationToken cancelToken)
        {
            lock (_locker)
            {
                Task<T> newLastTask;
                if (_lastTask.TryGetTarget(out Task lastTask))
                {
                    // A continuation runs whether the previous item succeeded, failed or was
                    // cancelled, so one failure doesn't stall the queue. LazyCancellation keeps a
                    // cancelled item from completing before its predecessor, so later items still
                    // wait their turn.
                    newLastTask = lastTask.ContinueWith(
                        _ => function(),
                        cancelToken, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.LazyCancellation, TaskScheduler.Default);
                }
                else
                {
                    // When the weak reference holds no task, the item starts right away on the
                    // thread pool.
                    newLastTask = Task.Run(function, cancelToken);
                }
                _lastTask.SetTarget(newLastTask);
                return newLastTask;
            }
        }

        public Task Enqueue(Func<Task> asyncAction, CancellationToken cancelToken)
        {
            lock (_locker)
            {
                Task newLastTask;
                if (_lastTask.TryGetTarget(out Task lastTask))
                {
                    // Unwrap makes the inner task the new tail, so the next item waits until the
                    // async work finishes, not just until it starts.
                    newLastTask = lastTask.ContinueWith(
                        _ => asyncAction(),
                        cancelToken, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.LazyCancellation, TaskScheduler.Default)
                            .Unwrap();
                }
                else
                {
                    newLastTask = Task.Run(asyncAction, cancelToken);
                }
                _lastTask.SetTarget(newLastTask);
                return newLastTask;
            }
        }

        public Task<T> Enqueue<T>(Func<Task<T>> asyncFunction, CancellationToken cancelToken)
        {
            lock (_locker)
            {
                Task<T> newLastTask;
                if (_lastTask.TryGetTarget(out Task lastTask))
                {
                    newLastTask = lastTask.ContinueWith(
                        _ => asyncFunction(),
                        cancelToken, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.LazyCancellation, TaskScheduler.Default)
                            .Unwrap();
                }
                else
                {
                    newLastTask = Task.Run(asyncFunction, cancelToken);
                }
                _lastTask.SetTarget(newLastTask);
                return newLastTask;
            }
        }
        readonly private object _locker = new object();
        readonly private WeakReference<Task> _lastTask =
            new WeakReference<Task>(null);
    }
}
