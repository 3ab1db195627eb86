using System;
using System.Diagnostics.Contracts;

namespace Symerex.Desktop.Model
{
    /// <summary>
    /// Describes the progress when playing a <see cref="TrackModel"/>.
    /// </summary>
    public struct TrackProgress :
        ICloneable,
        IEquatable<TrackProgress>
    {
        /// <summary>
        /// Reports whether or not the track has finished playing.
        /// </summary>
        public bool HasEnded
        {
            // This excludes infinity. Percentage returns 0 for a non-positive total, so in
            // practice the check has no effect.
            get { return Percentage >= 1 && Percentage != double.PositiveInfinity; }
        }

        /// <summary>
        /// Gets a <see cref="double"/> value ranging from 0 to 1, which expresses the progress of the track playing.
        /// </summary>
        public double Percentage
        {
            get
            {
                // Prevent division by zero
                if (TotalTime <= TimeSpan.Zero)
                {
                    return 0;
                }

                // This is not clamped. Played time past the total gives values above 1, and a
                // negative played time gives values below 0.
                return PlayedTime.TotalSeconds / TotalTime.TotalSeconds;
            }
        }

        /// <summary>
        /// Gets the time that has passed so far.
        /// </summary>
        public TimeSpan PlayedTime { get; private set; }

        /// <summary>
        /// Gets the remaining played time until the track has finished.
        /// </summary>
        public TimeSpan RemainingTime
        {
            // This is negative once the played time exceeds the total.
            get { return TotalTime - PlayedTime; }
        }

        /// <summary>
        /// Gets the total duration of the track.
        /// </summary>
        public TimeSpan TotalTime { get; private set; }

        /// <summary>
        /// Constructs a <see cref="TrackProgress"/> with the passed time played *so far* and the <paramref name="totalTime"/>.
        /// </summary>
        public TrackProgress(TimeSpan playedTime, TimeSpan totalTime)
            : this()
        {
            PlayedTime = playedTime;
            TotalTime = totalTime;
        }

        /// <summary>
        /// Returns a copy of this <see cref="TrackProgress"/>.
        /// </summary>
        public object Clone()
        {
            Contract.Ensures(Contract.Result<object>() != null);

            return new TrackProgress(this.PlayedTime, this.TotalTime);
        }

        public override bool Equals(object obj)
        {
            // early bailouts
            if(obj == null)
            {
                return false;
            }

            if(obj is TrackProgress == false)
            {
                return false;
            }

            return this.Equals((TrackProgress)obj);
        }

        public bool Equals(TrackProgress other)
        {
            // Comparing played and remaining time is the same as comparing played and total time,
            // since remaining is derived from those two.
            return this.PlayedTime == other.PlayedTime &&
                   this.RemainingTime == other.RemainingTime;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 29 * 486187739;

                hashCode += PlayedTime.GetHashCode();
                hashCode = hashCode * 486187739 + RemainingTime.GetHashCode();

                return hashCode;
            }
        }

        public static bool operator ==(TrackProgress left, TrackProgress right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(TrackProgress left, TrackProgress right)
        {
            return !(left == right);
        }
    }
}
