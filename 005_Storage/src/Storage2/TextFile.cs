/*
 * Treats a locked file as a sequence of text lines in the system default encoding, enumerable with
 * foreach and rewritable as a whole. Each enumeration rewinds the shared stream and reads through
 * a StreamReader that leaves the stream open, so disposing the enumerator does not close the file.
 */
using Storage;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Storage2 {

    internal class TextFile : LockedFileStream, IEnumerable<string> {
        #region ctor
        public TextFile(string path, bool create = false, int timeoutMs = 30000)
            : base(path, create, timeoutMs) {
        }
        #endregion

        #region Enumerator
        /// <summary>
        /// Every enumerator reads the same underlying stream, so one enumeration should finish
        /// before another starts or their positions interfere.
        /// </summary>
        IEnumerator<string> IEnumerable<string>.GetEnumerator() {
            stream.Seek(0, SeekOrigin.Begin);
            // leaveOpen is true so the TextFile keeps ownership of the stream; a byte order mark,
            // if present, overrides Encoding.Default.
            return new LineReader(new StreamReader(stream, Encoding.Default, true, 1, true));
        }

        IEnumerator IEnumerable.GetEnumerator() {
            stream.Seek(0, SeekOrigin.Begin);
            return new LineReader(new StreamReader(stream, Encoding.Default, true, 1, true));
        }


        private class LineReader : IEnumerator<string> {
            private TextReader _reader;
            private string _current;
            private bool _disposed;

            public LineReader(TextReader r) {
                _reader = r;
            }

            string IEnumerator<string>.Current {
                get { return _current; }
            }

            object IEnumerator.Current {
                get { return _current; }
            }

            /// <summary>
            /// ReadLine returns null at end of stream, which ends the loop.
            /// </summary>
            bool IEnumerator.MoveNext() {
                _current = _reader.ReadLine();

                return _current != null;
            }

            /// <summary>
            /// Restarting needs a new GetEnumerator call, which rewinds the stream.
            /// </summary>
            void IEnumerator.Reset() {
                throw new System.NotSupportedException();
            }

            /// <summary>
            /// Do the actual dispose
            /// </summary>
            /// <param name="disposing"></param>
            protected virtual void Release(bool disposing) {
                // The finalizer path passes false and leaves the reader alone, since it may
                // already have been finalized.
                if (!_disposed) {
                    if (disposing) {
                        if (_reader != null) {
                            _reader.Dispose();
                            _reader = null;
                        }
                    }

                    _disposed = true;
                }
            }

            ~LineReader() {
                Release(false);
            }

            void System.IDisposable.Dispose() {
                Release(true);
                System.GC.SuppressFinalize(this);
            }

        }
        #endregion

        public void Write(string txt) {
            base.Overwrite(Encoding.Default.GetBytes(txt));
        }

        /// <summary>
        /// Each item ends with Environment.NewLine. The length is then set to the data size
        /// directly, so unlike Overwrite a failing SetLength throws.
        /// </summary>
        public void WriteLines(IEnumerable<string> items) {
            StringBuilder sb = new StringBuilder();
            foreach (string item in items) sb.AppendLine(item);
            byte[] data = Encoding.Default.GetBytes(sb.ToString());
            stream.Seek(0, SeekOrigin.Begin);
            stream.Write(data, 0, data.Length);
            stream.SetLength(data.Length);
            stream.Flush();
        }
    }

}
