using System.Diagnostics;

namespace App.Documents
{
    /// <summary>
    /// A point in time on the monotonic clock, in milliseconds.
    /// </summary>
    internal struct Timestamp
    {
        private long ms;

        public static Timestamp Now()
        {
            long t = Stopwatch.GetTimestamp();
            return new Timestamp { ms = t / Stopwatch.Frequency * 1000 + t % Stopwatch.Frequency * 1000 / Stopwatch.Frequency };
        }

        public static Timestamp operator +(Timestamp t, int milliseconds) => new Timestamp { ms = t.ms + milliseconds };
        public static bool operator >(Timestamp a, Timestamp b) => a.ms > b.ms;
        public static bool operator <(Timestamp a, Timestamp b) => a.ms < b.ms;
    }
}
