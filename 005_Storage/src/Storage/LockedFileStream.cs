/*
 * Holds one FileStream opened through ObtaLio.Common.OpenConfigFile with a retry loop, for
 * subclasses that read and rewrite a whole file. Bare file names are resolved against the
 * configuration base directory before opening. Writes start at offset 0 and then cut or blank the
 * leftover tail, so shorter new content never keeps old trailing bytes.
 */
using System;
using System.IO;

namespace Storage {

    internal class LockedFileStream : IDisposable {
        #region variable
        protected FileStream stream;
        #endregion

        /// <summary>
        /// A name without a directory separator, such as "app.xml", becomes a path under
        /// ObtaLio.Common.ConfigBaseDirectory; with create false the file must already exist.
        /// </summary>
        public LockedFileStream(string p, bool create = false, int timeoutms = 30000) {
            if (!p.Contains(Path.DirectorySeparatorChar))
                p = Path.Combine(ObtaLio.Common.ConfigBaseDirectory, p);
            stream = OpenWithRetry(p, true, create ? FileMode.OpenOrCreate : FileMode.Open, timeoutms);
        }

        protected LockedFileStream(FileStream fs) {
            stream = fs;
        }

        public bool IsEmpty() {
            return stream.Length <= 0;
        }

        public long GetLength() {
            return stream.Length;
        }

        /// <summary>
        /// Makes up to ten attempts. Each IOException sleeps 500 ms and retries, and the tenth
        /// failure is rethrown, so at most 4.5 seconds are spent sleeping. A missing file or
        /// directory is rethrown at once, and a timeout is rethrown with the path in its message.
        /// </summary>
        protected static FileStream OpenWithRetry(string p, bool write, FileMode mode, int timeoutMs = -1) {
            int retryAttempts = 10;
            bool success = false;
            while (true) {
                FileStream fs = null;
                try {
                    fs = ObtaLio.Common.OpenConfigFile(p, mode, write, timeoutMs);
                    success = true;
                    return fs;
                }
                catch (FileNotFoundException) {
                    // These two handlers must stay ahead of the IOException one, because both
                    // types derive from it and would otherwise be retried.
                    throw;
                }
                catch (DirectoryNotFoundException) {
                    throw;
                }
                catch (IOException) {
                    if (--retryAttempts <= 0)
                        throw;
                    // Wait a little and try again
                    System.Threading.Thread.Sleep(500);
                }
                catch (TimeoutException e) {
                    throw new TimeoutException($"Timeout waiting for file lock on {p}", e);
                }
                finally {
                    if (!success && fs != null) {
                        try { fs.Dispose(); }
                        catch { }
                    }
                }
            }
        }

        #region IDisposable implementation
        /// <summary>
        /// Dispose all resources.
        /// </summary>
        public void Dispose() {
            if (stream != null) {
                stream.Dispose();
                stream = null;
            }
        }
        #endregion

        #region Util Methods
        public void Overwrite(byte[] data) {
            stream.Seek(0, SeekOrigin.Begin);
            stream.Write(data, 0, data.Length);
            TruncateToPosition();
        }

        /// <summary>
        /// If SetLength fails, the bytes past the position are overwritten with zeros instead. A
        /// 100-byte file rewritten with 60 bytes then keeps its length but ends in 40 zero bytes.
        /// </summary>
        protected void TruncateToPosition() {
            long newLen = stream.Position;

            if (newLen < stream.Length) {
                try {
                    stream.SetLength(newLen);
                }
                catch {
                    byte[] buff = new byte[4096];
                    int remainingBytes = (int)(stream.Length - newLen);
                    while (remainingBytes > 0) {
                        int nw = remainingBytes > buff.Length ? buff.Length : remainingBytes;
                        stream.Write(buff, 0, nw);
                        remainingBytes -= nw;
                    }
                }
            }

            stream.Flush();
        }


        #endregion
    }
}
