/*
 * Raises Triggered once a fixed delay in milliseconds has passed, using a one-shot timer. With
 * AutoSchedule the next timer starts only after the handlers return, so their run time adds to the
 * period. Reset stops the pending timer without scheduling another.
 */
using System.Timers;

namespace Shared.Utility
{
    public class UpdateScheduler
    {
        public delegate void ScheduleTriggered();

        private readonly object _scheduleLock = new object();

        public UpdateScheduler(int interval, bool autoSchedule = true)
        {
            _interval = interval;
            AutoSchedule = autoSchedule;
        }

        private readonly int _interval;
        private Timer _timer;

        public event ScheduleTriggered Triggered;
        public bool AutoSchedule { get; set; }

        public void Reset()
        {
            StopScheduledUpdate();
        }

        private void StopScheduledUpdate()
        {
            // Monitor locks are reentrant, so ScheduleNewUpdate can call this while it already
            // holds the lock.
            lock (_scheduleLock)
            {
                if (_timer == null)
                {
                    return;
                }

                _timer.Elapsed -= NotifyTriggered;
                _timer.Stop();
                _timer = null;
            }
        }

        public void ScheduleNewUpdate()
        {
            lock (_scheduleLock)
            {
                StopScheduledUpdate();

                _timer = new Timer();
                _timer.Elapsed += NotifyTriggered;
                // One-shot, so a slow handler can't overlap the next firing; rescheduling happens
                // in NotifyTriggered.
                _timer.AutoReset = false;
                _timer.Interval = _interval;
                _timer.Enabled = true;
            }
        }

        private void NotifyTriggered(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Runs on a thread-pool thread; turning AutoSchedule off makes the current firing the
            // last one.
            Triggered?.Invoke();
            if (AutoSchedule)
            {
                ScheduleNewUpdate();
            }
        }
    }
}
