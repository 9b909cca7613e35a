/*
 * Opens configuration files through Common.OpenConfigFile and keeps one stream open for the life
 * of each handle, rewriting the file in place. ConfigWriterHandle adds retrying opens and
 * whole-file overwrite with truncation. TextConfigWriterHandle adds line reading and line saving,
 * and XmlConfigWriterHandle adds XmlDocument load and save plus read-only openers. XmlConfigLoader
 * caches a document and re-reads it only when the file's write time or length changes. Because
 * every operation shares one stream, most of them seek to the start first.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Threading;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("dxvhost")]
namespace ObtaLio
{
    internal class ConfigWriterHandle : IDisposable
    {
        protected FileStream _file;
        /// <summary>
        /// A bare file name without a directory separator is resolved under
        /// Common.ConfigBaseDirectory; a path is used as given. create chooses OpenOrCreate over
        /// Open.
        /// </summary>
        public ConfigWriterHandle(string filename, bool create = false, int timeout = 30000)
        {
            if(!filename.Contains(Path.DirectorySeparatorChar))
            {
                filename = Path.Combine(Common.ConfigBaseDirectory, filename);
            }
            _file = OpenFile(filename, true, create ? FileMode.OpenOrCreate : FileMode.Open, timeout);
        }
        /// <summary>
        /// Wraps a stream that is already open; the handle takes ownership and disposes it.
        /// </summary>
        protected ConfigWriterHandle(FileStream file)
        {
            _file = file;
        }
        public bool IsEmpty
        {
            get
            {
                return _file.Length <= 0;
            }
        }
        public long Length
        {
            get
            {
                return _file.Length;
            }
        }
        /// <summary>
        /// Makes up to 10 attempts when IOException is raised, sleeping 500 ms between them. That
        /// adds at most 4.5 s of waiting (9 sleeps) on top of the time the attempts themselves
        /// take.
        /// </summary>
        protected static FileStream OpenFile(string filename, bool write, FileMode mode, int timeout = -1)
        {
            int retries = 10;
            bool success = false;
            FileStream fs = null;
            while (true)
            {
                fs = null;
                try
                {
                    fs = Common.OpenConfigFile(filename, mode, write, timeout);
                    success = true;
                    break;
                }
                catch (FileNotFoundException)
                {
                    throw;
                }
                catch (DirectoryNotFoundException)
                {
                    throw;
                }
                catch (IOException)
                {
                    if (--retries <= 0) throw;
                    Thread.Sleep(500);
                }
                catch (TimeoutException e)
                {
                    // Rewrapped so the message names the file; a timeout is not retried.
                    throw new TimeoutException("Timeout waiting for file lock on " + filename, e);
                }
                finally
                {
                    if (fs != null && !success)
                    {
                        try
                        {
                            fs.Dispose();
                        }
                        catch { }
                    }
                }
            }
            return fs;
        }
        /// <summary>
        /// Clearing _file makes a second call do nothing. After disposal, every other member hits a
        /// null stream.
        /// </summary>
        public void Dispose()
        {
            if (_file != null)
            {
                _file.Dispose();
                _file = null;
            }
        }
        /// <summary>
        /// Overwrites from offset 0, then cuts the file at the end of the new data, so shorter
        /// content leaves no tail of the old file behind.
        /// </summary>
        public void Save(byte[] data)
        {
            _file.Seek(0, SeekOrigin.Begin);
            _file.Write(data, 0, data.Length);
            Truncate();
        }
        protected void Truncate()
        {
            // The current position marks the end of the new content. Example: writing 100 bytes
            // into a 300-byte file leaves position 100, so 200 bytes are removed.
            long desired = _file.Position;
            if(desired < _file.Length)
            {
                try
                {
                    _file.SetLength(desired);
                }
                catch
                {
                    // If SetLength fails, the old tail is overwritten with zero bytes in blocks of
                    // up to 4096, and the file keeps its old length. Example: 200 leftover bytes
                    // are covered by one 200-byte write.
                    byte[] trunc = new byte[4096];
                    int rem = (int)(_file.Length - desired);
                    while (rem > 0)
                    {
                        int write = rem > trunc.Length ? trunc.Length : rem;
                        _file.Write(trunc, 0, write);
                        rem -= write;
                    }
                }
            }
            // Flush(false) hands buffered bytes to the operating system without forcing them to
            // disk.
            _file.Flush(false);
        }
    }

    /// <summary>
    /// Reads the file as lines and rewrites it from text, using Encoding.Default for saving.
    /// </summary>
    internal class TextConfigWriterHandle : ConfigWriterHandle, IEnumerable<string>, IEnumerable
    {
        public TextConfigWriterHandle(string filename, bool create = false, int timeout = 30000)
            : base(filename, create, timeout)
        { }
        /// <summary>
        /// Yields lines from a reader until ReadLine returns null. Reset is unsupported, so each
        /// pass needs a fresh GetEnumerator call, which seeks back to the start.
        /// </summary>
        class LineEnumerator : IEnumerator<string>
        {
            TextReader _reader;
            string _current;

            public LineEnumerator(TextReader reader)
            {
                _reader = reader;
            }
            #region IDisposable Members
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion
            #region IEnumerator<string> Members

            public string Current
            {
                get { return _current; }
            }

            #endregion

            #region IEnumerator Members

            object System.Collections.IEnumerator.Current
            {
                get { return _current; }
            }

            public bool MoveNext()
            {
                _current = _reader.ReadLine();
                return _current != null;
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            #endregion

            #region Finalizer

            ~LineEnumerator()
            {
                Dispose(false);
            }

            #endregion
            #region IDisposable pattern

            private bool disposedValue = false; // To detect redundant calls

            /// <summary>
            /// Only an explicit Dispose releases the reader; the finalizer path leaves it alone.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        // dispose of managed state (managed objects).
                        if (_reader != null)
                        {
                            _reader.Dispose();
                            _reader = null;
                        }
                    }

                    disposedValue = true;
                }
            }

            #endregion
        }

        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            // The reader is created with leaveOpen set, so disposing the enumerator keeps the
            // handle's stream usable. Byte order mark detection is on.
            _file.Seek(0, SeekOrigin.Begin);
            return new LineEnumerator(new StreamReader(_file, Encoding.Default, true, 1, true));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // This reader does not leave the stream open, so disposing the enumerator also closes
            // the handle's file stream, and the handle cannot read or write afterwards.
            _file.Seek(0, SeekOrigin.Begin);
            return new LineEnumerator(new StreamReader(_file));
        }

        public void Save(string contents)
        {
            Save(Encoding.Default.GetBytes(contents));
        }

        /// <summary>
        /// Each line is followed by Environment.NewLine. The file is cut to the new length with
        /// SetLength directly, without Truncate's zero-fill fallback.
        /// </summary>
        public void SaveLines(IEnumerable<string> lines)
        {
            StringBuilder contents = new StringBuilder();
            foreach (string line in lines)
            {
                contents.AppendLine(line);
            }
            byte[] data = Encoding.Default.GetBytes(contents.ToString());
            _file.Seek(0, SeekOrigin.Begin);
            _file.Write(data, 0, data.Length);
            _file.SetLength(data.Length);
            _file.Flush();
        }
    }
    internal class XmlConfigWriterHandle : ConfigWriterHandle, IConfigLockHandle
    {
        public delegate void XmlSavedDelegate(XmlDocument doc);

        /// <summary>
        /// Raised after each Save(XmlDocument) has written and truncated the file, and receives the
        /// saved document.
        /// </summary>
        public event XmlSavedDelegate XmlSaved;
        public XmlConfigWriterHandle(string filename, bool create = false, int timeout = 30000) : base(filename, create, timeout)
        { }
        private XmlConfigWriterHandle(FileStream fs) : base(fs)
        { }

        public void Load(XmlDocument doc)
        {
            _file.Seek(0, SeekOrigin.Begin);
            doc.Load(_file);
        }
        public XmlReader CreateReader()
        {
            _file.Seek(0, SeekOrigin.Begin);
            return XmlReader.Create(_file);
        }
        /// <summary>
        /// Seeking to 0 before Truncate empties the file, and the second seek leaves the writer at
        /// the start. Callers must write the whole document through the returned writer.
        /// </summary>
        public XmlWriter CreateWriter()
        {
            _file.Seek(0, SeekOrigin.Begin);
            Truncate();
            _file.Seek(0, SeekOrigin.Begin);
            return XmlWriter.Create(_file);
        }
        public void Save(XmlDocument doc)
        {
            _file.Seek(0, SeekOrigin.Begin);
            doc.Save(_file);
            Truncate();
            // The event is copied first so the null check and the call use the same delegate list.
            // Exceptions from handlers are swallowed, so Save returns normally once the file is
            // written.
            XmlSavedDelegate r = XmlSaved;
            if (r != null)
            {
                try
                {
                    r(doc);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes from the current position, without seeking or truncating.
        /// </summary>
        public XmlWriter StartWriting()
        {
            return XmlWriter.Create(_file);
        }

        /// <summary>
        /// Opens the path exactly as given, with no base-directory resolution and without write
        /// access, and closes the file once the document is loaded.
        /// </summary>
        public static XmlDocument LoadFile(string filename, int timeout = 30000)
        {
            using (FileStream fs = OpenFile(filename, false, FileMode.Open, timeout))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fs);
                return doc;
            }
        }
        /// <summary>
        /// Resolves a bare name the same way as the constructor, but opens without write access and
        /// defaults to a 5-second timeout.
        /// </summary>
        public static XmlConfigWriterHandle OpenReadOnly(string filename, int timeout = 5000)
        {
            if(!filename.Contains(Path.DirectorySeparatorChar))
            {
                filename = Path.Combine(Common.ConfigBaseDirectory, filename);
            }
            FileStream fs = OpenFile(filename, false, FileMode.Open, timeout);
            return new XmlConfigWriterHandle(fs);
        }
        /// <summary>
        /// With CloseInput set, the reader owns the stream. Setting fs to null before returning
        /// keeps the catch block from disposing a stream the reader now owns.
        /// </summary>
        public static XmlReader OpenXmlReader(string filename, int timeout = 30000)
        {
            FileStream fs = null;
            try
            {
                fs = OpenFile(filename, false, FileMode.Open, timeout);
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.CloseInput = true;
                XmlReader xr = XmlReader.Create(fs, settings);
                fs = null;
                return xr;
            }
            catch
            {
                if (fs != null)
                    fs.Dispose();
                throw;
            }
        }
    }
    /// <summary>
    /// Holds the last loaded XmlDocument for one file, together with the write time and length seen
    /// when it was read.
    /// </summary>
    internal class XmlConfigLoader
    {
        public XmlDocument file;
        private DateTime mtime;
        private long size;
        private string filename;
        public XmlConfigLoader(string filename)
        {
            this.filename = filename;
        }
        public bool Reload(bool force = false)
        {
            using (XmlConfigWriterHandle cfg = XmlConfigWriterHandle.OpenReadOnly(filename))
            {
                DateTime cur_mtime = File.GetLastWriteTime(filename);
                long cur_size = cfg.Length;
                // A reload happens when force is set, when nothing is cached yet, or when the
                // last-write time or length differs. An edit that keeps both values unchanged is
                // not picked up without force. Returns true only when a new document was loaded.
                if (force || file == null || cur_mtime != mtime || cur_size != size)
                {
                    XmlDocument newfile = new XmlDocument();
                    cfg.Load(newfile);
                    mtime = cur_mtime;
                    size = cur_size;
                    file = newfile;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Opens the file on every call to check for changes, then returns either the cached
        /// document or a freshly loaded one.
        /// </summary>
        public XmlDocument Get()
        {
            Reload();
            return file;
        }
    }
}
