/*
 * Runs an asynchronous callback on a one-shot timer and re-arms it with whatever due time the
 * callback returns, until the callback returns Never or the scheduler is disposed. A callback that
 * throws is retried after the due time first given to the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Services
{
    internal class Scheduler : IDisposable
    {
        public static readonly TimeSpan Never = Timeout.InfiniteTimeSpan;

        private readonly ILog m_Log;
        private readonly Func<Task<TimeSpan>> m_Ticker;
        private readonly TimeSpan m_DefaultDueTime;
        private readonly Timer m_Timer;
        private bool m_Disposed;

        public Scheduler(string name, Func<Task<TimeSpan>> ticker, TimeSpan dueTime)
        {
            m_Ticker = ticker;
            m_DefaultDueTime = dueTime;
            m_Log = LogManager.GetLogger(Constants.LoggingRepository, $"{typeof(Scheduler).Name}.{name.Replace(" ", string.Empty)}");
            m_Disposed = false;
            // Created disarmed so Schedule can decide whether to arm or dispose it.
            m_Timer = new Timer(OnTick, null, Never, Never);

            Schedule(dueTime);
        }

        private void Schedule(TimeSpan dueTime)
        {
            // Never disposes the timer rather than leaving it disarmed, so the scheduler is
            // finished and later Schedule calls do nothing.
            if (dueTime == Never)
            {
                m_Timer.Dispose();
                m_Disposed = true;
            }
            else if (!m_Disposed)
            {
                // One-shot with no period; each tick re-arms explicitly, so ticks never overlap
                // even when a callback outlasts its interval.
                m_Timer.Change(dueTime, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// async void because timer callbacks return void; exceptions from the ticker are caught in
        /// OnTickAsync.
        /// </summary>
        private async void OnTick(object state)
        {
            var dueTime = await OnTickAsync(state);
            // If Dispose ran during the tick, the disposed flag stops the timer from being
            // re-armed.
            Schedule(dueTime);
        }

        private async Task<TimeSpan> OnTickAsync(object state)
        {
            try
            {
                return await m_Ticker();
            }
            catch (Exception e)
            {
                m_Log.Error("An error occured while executing the scheduled operation", e);
                return m_DefaultDueTime;
            }
        }

        public void Dispose()
        {
            if (!m_Disposed)
            {
                m_Timer.Dispose();
                m_Disposed = true;
            }
        }
    }
}
