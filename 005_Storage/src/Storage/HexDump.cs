using System;
using System.Text;

namespace Storage
{
    public static class HexDump
    {
        /// <summary>Writes <paramref name="length"/> bytes as lines of offset, hex bytes and printable ASCII.</summary>
        public static void WriteLines(byte[] data, int offset, int length, Action<string> writeLine, int bytesPerLine)
        {
            for (int line = 0; line < length; line += bytesPerLine) {
                int count = Math.Min(bytesPerLine, length - line);
                var hex = new StringBuilder();
                var text = new StringBuilder();
                for (int i = 0; i < bytesPerLine; i++) {
                    if (i < count) {
                        byte value = data[offset + line + i];
                        hex.AppendFormat("{0:X2} ", value);
                        text.Append(value >= 32 && value < 127 ? (char)value : '.');
                    } else {
                        hex.Append("   ");
                    }
                }
                writeLine(string.Format("{0:X4}: {1} {2}", line, hex, text));
            }
        }
    }
}
