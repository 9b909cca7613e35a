using System.Diagnostics;

namespace App.Documents
{
    /// <summary>
    /// A point in time on the monotonic clock, in milliseconds (006 names it Timestamp).
    /// </summary>
    internal struct Y
    {
        private long ms;

        public static Y A()
        {
            long t = Stopwatch.GetTimestamp();
            return new Y { ms = t / Stopwatch.Frequency * 1000 + t % Stopwatch.Frequency * 1000 / Stopwatch.Frequency };
        }

        public static Y operator +(Y t, int milliseconds) => new Y { ms = t.ms + milliseconds };
        public static bool operator >(Y a, Y b) => a.ms > b.ms;
        public static bool operator <(Y a, Y b) => a.ms < b.ms;
    }
}
