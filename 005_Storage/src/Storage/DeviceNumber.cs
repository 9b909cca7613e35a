using System;

namespace Storage
{
    /// <summary>
    /// A Linux device number (dev_t), written "major:minor".
    /// </summary>
    public struct DeviceNumber : IEquatable<DeviceNumber>
    {
        public ulong Value;

        public DeviceNumber(uint major, uint minor)
        {
            Value = ((ulong)(major & 0xfffff000) << 32) | ((ulong)(major & 0xfff) << 8) | ((ulong)(minor & 0xffffff00) << 12) | (minor & 0xff);
        }

        private uint Major => (uint)(((Value >> 32) & 0xfffff000) | ((Value >> 8) & 0xfff));

        private uint Minor => (uint)(((Value >> 12) & 0xffffff00) | (Value & 0xff));

        public static bool TryParse(string text, out DeviceNumber number)
        {
            number = default(DeviceNumber);
            string[] parts = text == null ? null : text.Trim().Split(':');
            if (parts == null || parts.Length != 2 || !uint.TryParse(parts[0], out uint major) || !uint.TryParse(parts[1], out uint minor))
                return false;

            number = new DeviceNumber(major, minor);
            return true;
        }

        public static DeviceNumber Parse(string text)
        {
            if (!TryParse(text, out DeviceNumber number))
                throw new FormatException("Invalid device number: " + text);
            return number;
        }

        public bool Equals(DeviceNumber other) => Value == other.Value;

        public override bool Equals(object obj) => obj is DeviceNumber other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public static bool operator ==(DeviceNumber x, DeviceNumber y) => x.Value == y.Value;

        public static bool operator !=(DeviceNumber x, DeviceNumber y) => x.Value != y.Value;

        public override string ToString() => Major + ":" + Minor;
    }
}
