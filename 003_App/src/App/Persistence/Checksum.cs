using System;

namespace App.Persistence
{
    /// <summary>
    /// Lock modes, weakest first: intent-shared, intent-exclusive, shared, exclusive.
    /// </summary>
    internal enum I
    {
        IS = 0,
        IX = 1,
        S = 2,
        X = 3
    }

    /// <summary>
    /// Thrown when a lock request would deadlock.
    /// </summary>
    internal class h : Exception
    {
        public h() : base("Lock request would deadlock")
        {
        }
    }

    /// <summary>
    /// A lock request: a hierarchical resource name ("a:b:c") and a mode.
    /// </summary>
    internal class Checksum
    {
        private readonly string name;
        private readonly I mode;

        public Checksum(string name, I mode)
        {
            this.name = name;
            this.mode = mode;
        }

        public string A() => name;

        public I a() => mode;

        // Modes each mode conflicts with, as bits by mode number.
        private static readonly int[] conflicts = { 1 << 3, 1 << 2 | 1 << 3, 1 << 1 | 1 << 3, 15 };

        /// <summary>
        /// Whether holding 'held' satisfies a request for 'requested'.
        /// </summary>
        public static bool a(I held, I requested)
        {
            return held == requested || held == I.X || requested == I.IS;
        }

        /// <summary>
        /// The intent mode taken on the parents of a resource locked in 'mode'.
        /// </summary>
        public static I A(I mode)
        {
            return mode == I.S || mode == I.IS ? I.IS : I.IX;
        }

        public static int B(I mode) => conflicts[(int)mode];

        public static string a(I mode) => mode.ToString();

        public override string ToString() => name + "(" + mode + ")";
    }
}
