using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Storage
{
    public delegate void OutputHandler(string line);

    internal static class Utils
    {
        /// <summary>CRC-32 (IEEE 802.3), as GPT headers and entry arrays use.</summary>
        public static uint Crc32(byte[] data, int offset, int length)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, offset, length));
        }

        /// <summary>Quotes arguments for a process command line.</summary>
        public static string JoinArguments(List<string> arguments)
        {
            var text = new StringBuilder();
            foreach (string argument in arguments) {
                if (text.Length > 0) text.Append(' ');
                if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"', '\'', '\\' }) < 0) {
                    text.Append(argument);
                } else {
                    text.Append('"').Append(argument.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Runs a program, handing each line it writes to <paramref name="output"/> and <paramref name="error"/>, and returns its exit code.
        /// A timeout of -1 waits for ever; on timeout the program is killed and a TimeoutException thrown.
        /// </summary>
        public static int RunProcess(string path, string arguments, int timeoutMs, OutputHandler output, OutputHandler error, string workingDirectory, IDictionary<string, string> environment)
        {
            var start = new ProcessStartInfo(path, arguments) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (workingDirectory != null) start.WorkingDirectory = workingDirectory;
            if (environment != null) {
                foreach (var variable in environment) start.Environment[variable.Key] = variable.Value;
            }

            using (var process = new Process { StartInfo = start }) {
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) output?.Invoke(e.Data); };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) error?.Invoke(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                if (!process.WaitForExit(timeoutMs)) {
                    try { process.Kill(true); } catch { }
                    throw new TimeoutException(string.Format("{0} did not finish within {1} ms", path, timeoutMs));
                }
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
