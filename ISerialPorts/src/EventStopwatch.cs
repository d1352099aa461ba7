using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ISerialPorts
{
    /// <summary>
    /// A stop watch that triggers an event once it meets a timeout, ex;
    /// "No data received for X milliseconds"
    /// </summary>
    public class EventStopwatch
    {
        // properties
        private Stopwatch sw = new Stopwatch();

        /// <summary>
        /// The time required to fire the timeout event
        /// </summary>
        public int Timeout { get; set; } = 100;

        /// <summary>
        /// trigger an event if the limit is reached
        /// </summary>
        public event EventHandler TimeoutEvent;

        protected System.Threading.SynchronizationContext originalContext;

        private object sw_lock = new object();

        #region constructors

        public EventStopwatch() {
            originalContext = System.Threading.SynchronizationContext.Current;
        }

        /// <summary>
        /// Class contstructor
        /// </summary>
        /// <param name="tout"></param>
        public EventStopwatch(int tout)
        {
            Timeout = tout;
            originalContext = System.Threading.SynchronizationContext.Current;
        }
        #endregion

        /// <summary>
        /// Restart the timer
        /// </summary>
        /// <param name="tout">timeout to set</param>
        public void Restart(int tout)
        {
            lock (sw_lock)
            {
                Timeout = tout;
                if (!sw.IsRunning)
                {
                    checkSW();
                }
                sw.Restart();
            }
        }

        /// <summary>
        /// Stop monitoring the timeout
        /// </summary>
        public void Stop()
        {
            lock (sw_lock)
            {
                sw.Reset();
            }
        }

        /// <summary>
        /// Begin the timer watcher, restart if already going
        /// </summary>
        protected async void checkSW()
        {
            sw.Restart();
            await Task.Run(() =>
            {
                // While the timer hasn't reached the timeout
                long watch_elapsed = 0;
                bool sw_isrunning = false;
                do
                {
                    // wait until the last reading would reach the timeout, then check a fresh one
                    System.Threading.Thread.Sleep((int)(Timeout - watch_elapsed));
                    lock (sw_lock)
                    {
                        watch_elapsed = sw.ElapsedMilliseconds;
                        sw_isrunning = sw.IsRunning;
                    }
                } while (watch_elapsed < Timeout && sw_isrunning);
                lock (sw_lock)
                {
                    if (sw.IsRunning)
                    {
                        OnTimeout(EventArgs.Empty);
                    }
                    sw.Stop();
                }
            });
        }

        #region private methods

        /// <summary>
        /// Trigger an event if the time reaches the limit
        /// </summary>
        /// <param name="args">Event Arguments</param>
        protected void OnTimeout(EventArgs args)
        {
            // With no context to post to, as on a console program's thread, it is raised here.
            if (originalContext == null)
                TimeoutEvent?.Invoke(this, args);
            else
                originalContext.Post(s => TimeoutEvent?.Invoke(this, args), null);
        }

        #endregion

    }
}
