/*
 * Models instants as seconds since a shared start moment (Time) and durations (TimePassed), with
 * operators that convert between them. It also provides timeout trackers and a wall-clock
 * stopwatch (Timing). A Timeout records when a waiting period began, and on each HasTimedOut call
 * it reports whether the duration has passed, restarting the period when it has. Callers read the
 * clock with GetTimeInSecondsSinceStart and pass the result in.
 */
using System;

namespace Shared.Base.Types
{

    public struct Time
    {
        internal readonly double SecondsSinceStart;

        /// <summary>
        /// Zero point for every Time; it is captured once when the type's static fields are
        /// initialized.
        /// </summary>
        static readonly DateTime StartTime = System.DateTime.UtcNow;

        private Time(double secondsSinceStart = 1)
        {
            SecondsSinceStart = secondsSinceStart;
        }

        public override string ToString()
        {
            return string.Format("[time:{0}]", SecondsSinceStart);
        }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time((System.DateTime.UtcNow - StartTime).TotalSeconds);
        }

        public static Time operator ++(Time currentTime)
        {
            return new Time(currentTime.SecondsSinceStart + 1);
        }

        public static implicit operator Time(double seconds) {
            return new Time((float)seconds);
        }

        public static TimePassed operator +(Time lhs, Time rhs)
        {
            return (TimePassed)(lhs.SecondsSinceStart + rhs.SecondsSinceStart);
        }

        /// <summary>
        /// Duration between two instants, used by InternalHasTimedOut; for example, 110 minus 100
        /// gives 10 seconds.
        /// </summary>
        public static TimePassed operator -(Time lhs, Time rhs)
        {
            return (TimePassed)(lhs.SecondsSinceStart - rhs.SecondsSinceStart);
        }

        public static bool operator >= (Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart >= rhs.SecondsSinceStart;
        }

        public static bool operator <= (Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart <= rhs.SecondsSinceStart;
        }
    }

    public class Timeout
    {
        /// <summary>
        /// Inactive makes every check report a timeout, ForceNeverTimeout makes every check report
        /// none, and Normal compares elapsed time against the timeout.
        /// </summary>
        public enum Behavior
        {
            Inactive,
            Normal,
            ForceNeverTimeout,
        };

        public Behavior TimeoutBehavior { get; set; }

        protected readonly TimePassed NormalTimeout;
        readonly Behavior _defaultBehavior;

        /// <summary>
        /// Extra duration set by AddTimeoutBuffer; a new call replaces it rather than adding to it,
        /// and Reset clears it to zero.
        /// </summary>
        TimePassed _addedTime = 0;

        /// <summary>
        /// Start of the current waiting period; it stays null until ActivateTimeout or the first
        /// Normal check sets it.
        /// </summary>
        protected Time? ErrorTime = null;

        bool _forceTimeout = false;

        public Timeout(TimePassed timeout, Behavior timeoutBehavior = Behavior.Normal)
        {
            NormalTimeout = timeout;
            _defaultBehavior = timeoutBehavior;
            TimeoutBehavior = timeoutBehavior;
        }

        public void ActivateTimeout(Time newTime, Behavior behavior = Behavior.Normal)
        {
            TimeoutBehavior = behavior;
            ErrorTime = newTime;
        }

        public virtual bool HasTimedOut(Time newTime )
        {
            // For example, a NormalTimeout of 10 plus a buffer of 5 gives 15 seconds.
            TimePassed timeout = NormalTimeout + _addedTime;
            return CheckTimeout( newTime, timeout );
        }

        /// <summary>
        /// Only Normal reaches the time comparison, so the other two behaviors never touch
        /// ErrorTime.
        /// </summary>
        protected bool CheckTimeout( Time newTime, TimePassed timeout )
        {
            if (TimeoutBehavior == Behavior.Inactive)
                return true;

            if (TimeoutBehavior == Behavior.ForceNeverTimeout)
                return false;

            return InternalHasTimedOut(newTime, timeout);
        }

        private bool InternalHasTimedOut(Time newTime, TimePassed timeout)
        {
            bool hasTimedOut = false;

            // The first check after construction or Reset opens the period at newTime, so it
            // reports no timeout unless the timeout is zero or less.
            if (ErrorTime == null)
                ErrorTime = newTime;

            // Elapsed time equal to the timeout counts as timed out: with ErrorTime 100 and a
            // timeout of 10, a check at 110 returns true.
            if (_forceTimeout || (ErrorTime != null && newTime - (Time)ErrorTime >= timeout))
            {
                _forceTimeout = false;
                hasTimedOut = true;
                // Restarting the period here means the next timeout is due at 120, so timeouts
                // repeat every period instead of staying set.
                ErrorTime = newTime;
            }

            return hasTimedOut;
        }

        public void Reset()
        {
            TimeoutBehavior = _defaultBehavior;
            _addedTime = 0.0;
            ErrorTime = null;
        }

        public void AddTimeoutBuffer( TimePassed addedTime )
        {
            _addedTime = addedTime;
        }
    }

    /// <summary>
    /// Timeout whose duration doubles after each reported timeout until it reaches the threshold;
    /// AddTimeoutBuffer has no effect on it.
    /// </summary>
    public class TimeoutIncreasing : Timeout
    {
        readonly TimePassed _threshold;
        TimePassed _currentTimeout;

        public TimeoutIncreasing( TimePassed timeout, TimePassed threshold, Behavior behavior = Behavior.Normal)
            : base(timeout, behavior)
        {
            _threshold = threshold;
            _currentTimeout = timeout;

            if (threshold < timeout)
            {
                throw new InvalidOperationException("Threshold cant be lower than timeout");
            }
        }

        public override bool HasTimedOut(Time newTime)
        {
            var timeout = CheckTimeout( newTime, _currentTimeout );
            // With a timeout of 2 and a threshold of 10, successive timeouts make the duration 4,
            // then 8, then 16, which is capped to 10. Once at 10 it doubles to 20 and is capped
            // back to 10.
            if (timeout && _currentTimeout <= _threshold)
            {
                _currentTimeout += _currentTimeout;

                if (_currentTimeout > _threshold)
                {
                    _currentTimeout = _threshold;
                }
            }
            return timeout;
        }
    }

    public struct TimePassed
    {
        readonly double _seconds;

        private TimePassed( double seconds )
        {
            _seconds = seconds;
        }

        public override string ToString()
        {
            return string.Format( "delta:{0}", _seconds );
        }

        public static TimePassed operator +(TimePassed start, TimePassed passed)
        {
            return (TimePassed)(start._seconds + passed._seconds);
        }

        /// <summary>
        /// Declared in TimePassed because C# requires a user-defined operator to have an operand of
        /// the containing type; the result is the instant start plus passed.
        /// </summary>
        public static Time operator +(Time start, TimePassed passed)
        {
            return (Time)(start.SecondsSinceStart + passed._seconds);
        }

        public static implicit operator TimePassed( double seconds ) {
            return new TimePassed( seconds );
        }

        public static bool operator >=(TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds >= rhs._seconds;
        }

        public static bool operator <=(TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds <= rhs._seconds;
        }

        public static bool operator > (TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds > rhs._seconds;
        }

        public static bool operator < (TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds < rhs._seconds;
        }
    }

    /// <summary>
    /// Call Stop before DiffString, or _end keeps DateTime's default value.
    /// </summary>
    public class Timing
    {
        readonly DateTime _start;
        DateTime _end;

        public Timing()
        {
            _start = System.DateTime.UtcNow;
        }

        public void Stop()
        {
            _end = System.DateTime.UtcNow;
        }

        public string DiffString()
        {
            return TimeDiffString(_start, _end);
        }

        static double TimeDiff(DateTime start, DateTime now)
        {
            // For example, 1.234 seconds gives "1.23" and 2 seconds gives "2.00".
            return Math.Round((now - start).TotalSeconds, 2);
        }

        static string TimeDiffString(DateTime start, DateTime now)
        {
            return $"{TimeDiff(start, now):0.00}";
        }
    }
}
