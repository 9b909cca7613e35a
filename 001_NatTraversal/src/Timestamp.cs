using System;

namespace NatTraversal
{
    // A reading of the monotonic clock, or the span between two, in milliseconds.
    public struct Timestamp
    {
        private readonly long ms;

        private Timestamp(long ms)
        {
            this.ms = ms;
        }

        public static Timestamp Now()
        {
            return new Timestamp(Environment.TickCount64);
        }

        public static Timestamp FromMilliseconds(int ms)
        {
            return new Timestamp(ms);
        }

        public int TotalMilliseconds()
        {
            return (int)Math.Clamp(ms, int.MinValue, int.MaxValue);
        }

        public static Timestamp operator +(Timestamp a, Timestamp b) => new Timestamp(a.ms + b.ms);
        public static Timestamp operator -(Timestamp a, Timestamp b) => new Timestamp(a.ms - b.ms);
        public static bool operator >=(Timestamp a, Timestamp b) => a.ms >= b.ms;
        public static bool operator <=(Timestamp a, Timestamp b) => a.ms <= b.ms;
    }
}
