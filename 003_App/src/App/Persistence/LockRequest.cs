using System;

namespace App.Persistence
{
    /// <summary>
    /// Lock modes, weakest first: intent-shared, intent-exclusive, shared, exclusive.
    /// </summary>
    internal enum LockMode
    {
        IS = 0,
        IX = 1,
        S = 2,
        X = 3
    }

    /// <summary>
    /// Thrown when a lock request would deadlock.
    /// </summary>
    internal class DeadlockException : Exception
    {
        public DeadlockException() : base("Lock request would deadlock")
        {
        }
    }

    /// <summary>
    /// A lock request: a hierarchical resource name ("a:b:c") and a mode.
    /// </summary>
    internal class LockRequest
    {
        private readonly string name;
        private readonly LockMode mode;

        public LockRequest(string name, LockMode mode)
        {
            this.name = name;
            this.mode = mode;
        }

        public string GetName() => name;

        public LockMode GetMode() => mode;

        // Modes each mode conflicts with, as bits by mode number.
        private static readonly int[] conflicts = { 1 << 3, 1 << 2 | 1 << 3, 1 << 1 | 1 << 3, 15 };

        /// <summary>
        /// Whether holding 'held' satisfies a request for 'requested'.
        /// </summary>
        public static bool Satisfies(LockMode held, LockMode requested)
        {
            return held == requested || held == LockMode.X || requested == LockMode.IS;
        }

        /// <summary>
        /// The intent mode taken on the parents of a resource locked in 'mode'.
        /// </summary>
        public static LockMode IntentMode(LockMode mode)
        {
            return mode == LockMode.S || mode == LockMode.IS ? LockMode.IS : LockMode.IX;
        }

        public static int ConflictMask(LockMode mode) => conflicts[(int)mode];

        public static string ModeName(LockMode mode) => mode.ToString();

        public override string ToString() => name + "(" + mode + ")";
    }
}
