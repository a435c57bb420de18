/*
 * Runs an async callback repeatedly on a thread-pool task and, between calls, waits for the delay
 * the callback returns. A lock-guarded state decides which of Start, Stop, Restart and Dispose may
 * act, and cancelling a token source created on each start ends the loop. A timer can be started
 * again after it stops, but not after Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// A timer for running a timer callback on a background thread.
    /// </summary>
    public sealed class AsyncTimer : IDisposable
    {
        private static readonly ILog k_Log = LogManager.GetLogger(typeof(AsyncTimer));

        /// <summary>
        /// Returning this value from the callback tell the timer to stop.
        /// </summary>
        public static readonly TimeSpan Never = Timeout.InfiniteTimeSpan;

        /// <summary>
        /// The timer callback. If the callback is a async lambda, the returned value is the delay before next callback.
        /// To stop the timer, return <see cref="Never" />.
        /// </summary>
        private readonly Func<CancellationToken, Task<TimeSpan>> m_Handler;

        /// <summary>
        /// Replaced on each Start; Stop and Restart cancel the current one.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;

        /// <summary>
        /// Volatile so that State can be read without taking the lock.
        /// </summary>
        private volatile TimerState m_State;
        private readonly object m_TimerStateLock = new object();
        public TimerState State => m_State;

        public AsyncTimer(Func<CancellationToken, Task<TimeSpan>> handler)
        {
            m_State = TimerState.Created;
            m_Handler = handler;
        }

        /// <summary>
        /// Starting from Created or Stopped is allowed; starting from Started throws
        /// InvalidOperationException, and from Disposed it throws ObjectDisposedException.
        /// </summary>
        public void Start(TimeSpan? firstRunDelay = null)
        {
            CancellationToken cancelToken;
            lock (m_TimerStateLock)
            {
                if (m_State == TimerState.Disposed)
                {
                    throw new ObjectDisposedException("AsyncTimer");
                }

                if (m_State == TimerState.Started)
                {
                    throw new InvalidOperationException("Timer is already started");
                }

                m_State = TimerState.Started;
                // The token source is created under the lock, so a Stop or Restart that follows
                // always cancels the source of this start's loop.
                m_CancellationTokenSource = new CancellationTokenSource();
                cancelToken = m_CancellationTokenSource.Token;
            }

            // Not awaited: Start returns at once and the loop runs in the background. A callback
            // that throws ends the loop; unless Stop or Restart cancelled it, the failure is
            // logged and the timer marked Stopped.
            Task.Run(() => ExecuteTimerLoop(cancelToken)).ContinueWith(loop =>
            {
                if (MarkStopped(cancelToken))
                    k_Log.Error("Timer callback failed, the timer is stopped", loop.Exception);
            }, TaskContinuationOptions.NotOnRanToCompletion);
            
            async Task ExecuteTimerLoop(CancellationToken cancelToken)
            {
                if (firstRunDelay.HasValue)
                {
                    await Task.Delay(firstRunDelay.Value, cancelToken);
                }

                while (!cancelToken.IsCancellationRequested)
                {
                    // The handler sets the next delay: returning 5 seconds calls it again 5 s
                    // later, and returning Never marks the timer Stopped and ends the loop.
                    var delay = await m_Handler(cancelToken);

                    if (delay == Never)
                    {
                        MarkStopped(cancelToken);
                        return;
                    }

                    // Cancelling during this delay or the first-run delay ends the loop task as
                    // canceled instead of calling the handler again.
                    await Task.Delay(delay, cancelToken);
                }
            }
        }

        /// <summary>
        /// Marks the timer Stopped when the loop of this token ends by itself, and says whether it
        /// did; a loop already cancelled by Stop, Restart or Dispose leaves the state that call set.
        /// </summary>
        private bool MarkStopped(CancellationToken cancelToken)
        {
            lock (m_TimerStateLock)
            {
                if (cancelToken.IsCancellationRequested)
                    return false;
                m_State = TimerState.Stopped;
                return true;
            }
        }

        public void Stop()
        {
            lock (m_TimerStateLock)
            {
                if (m_State == TimerState.Disposed)
                {
                    throw new ObjectDisposedException("AsyncTimer");
                }

                // Stopping a timer that is not running does nothing.
                if (m_State != TimerState.Started)
                    return;

                m_State = TimerState.Stopping;
                m_CancellationTokenSource.Cancel();
                m_State = TimerState.Stopped;
            }
        }

        /// <summary>
        /// Cancels a running loop, then calls Start, which creates a new token source and a new
        /// loop.
        /// </summary>
        public void Restart(TimeSpan? firstRunDelay = null)
        {
            lock (m_TimerStateLock)
            {
                if (m_State == TimerState.Disposed)
                {
                    throw new ObjectDisposedException("AsyncTimer");
                }

                if (m_State == TimerState.Started)
                {
                    m_State = TimerState.Stopping;
                    m_CancellationTokenSource.Cancel();
                    m_State = TimerState.Stopped;
                }
            }
            Start(firstRunDelay);
        }

        /// <summary>
        /// A second Dispose returns early; otherwise the timer is stopped and then marked Disposed,
        /// after which Start, Stop and Restart throw.
        /// </summary>
        public void Dispose()
        {
            lock (m_TimerStateLock)
            {
                if (m_State == TimerState.Disposed)
                    return;
            }

            Stop();

            lock (m_TimerStateLock)
            {
                m_State = TimerState.Disposed;
            }
        }

        public enum TimerState
        {
            Created,
            Started,
            Stopping,
            Stopped,
            Disposed
        }
    }
}
