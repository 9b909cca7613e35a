using System.Globalization;
using System.Text.RegularExpressions;

namespace ObtaLio;

/// <summary>A size given with a unit ("512B", "10Ki", "1.5GB"); units are powers of 1024.</summary>
public class ByteSize
{
    public enum SizeUnit { B, KB, MB, GB, TB, PB }

    public long Bytes { get; }

    public ByteSize(string size)
    {
        var m = Regex.Match(size ?? "", @"^\s*(\d+(?:\.\d+)?)\s*([KMGTP]?)i?B?\s*$", RegexOptions.IgnoreCase);
        if (!m.Success)
            throw new FormatException($"'{size}' is not a size. Use a number and a unit such as B, Ki, MB or Gi.");
        var unit = m.Groups[2].Value.Length == 0 ? SizeUnit.B : Enum.Parse<SizeUnit>(m.Groups[2].Value.ToUpper() + "B");
        Bytes = (long)(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * Math.Pow(1024, (int)unit));
    }

    /// <summary>The size in whole <paramref name="unit"/>s, rounded.</summary>
    public long ConvertAndRound(SizeUnit unit) => (long)Math.Round(Bytes / Math.Pow(1024, (int)unit));

    public override string ToString() => Bytes.ToString(CultureInfo.InvariantCulture);
}
