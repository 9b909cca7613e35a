using System;

namespace App.Persistence
{
    /// <summary>
    /// A 32-bit generation number compared in serial-number arithmetic (RFC 1982), so that it may wrap.
    /// </summary>
    internal struct SequenceNumber : IComparable<SequenceNumber>, IEquatable<SequenceNumber>
    {
        public uint Value;

        public SequenceNumber(uint value)
        {
            Value = value;
        }

        public int CompareTo(SequenceNumber other)
        {
            return Math.Sign((int)(Value - other.Value));
        }

        public bool Equals(SequenceNumber other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SequenceNumber other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(SequenceNumber a, SequenceNumber b) => a.Value == b.Value;
        public static bool operator !=(SequenceNumber a, SequenceNumber b) => a.Value != b.Value;
        public static bool operator <(SequenceNumber a, SequenceNumber b) => a.CompareTo(b) < 0;
        public static bool operator >(SequenceNumber a, SequenceNumber b) => a.CompareTo(b) > 0;
        public static bool operator <=(SequenceNumber a, SequenceNumber b) => a.CompareTo(b) <= 0;
        public static bool operator >=(SequenceNumber a, SequenceNumber b) => a.CompareTo(b) >= 0;
    }
}
