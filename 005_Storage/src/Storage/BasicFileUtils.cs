using System;
using System.Diagnostics;
using System.IO;

namespace Storage
{
    internal static class BasicFileUtils
    {
        /// <summary>The directory that holds the program, where its plain file names are kept.</summary>
        public static string GetContainerPath()
        {
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// Opens a file locked against other writers (exclusive for writing, shared for reading),
        /// waiting up to <paramref name="timeoutMs"/> (-1: for ever) for another holder to let go.
        /// </summary>
        public static FileStream Open(string path, FileMode mode, bool write, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true) {
                try {
                    return new FileStream(path, mode, write ? FileAccess.ReadWrite : FileAccess.Read, write ? FileShare.None : FileShare.Read);
                } catch (FileNotFoundException) {
                    throw;
                } catch (DirectoryNotFoundException) {
                    throw;
                } catch (IOException) {
                    if (timeoutMs >= 0 && watch.ElapsedMilliseconds >= timeoutMs)
                        throw new TimeoutException("Timeout waiting for lock on " + path);
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
    }
}
