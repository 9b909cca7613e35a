/*
 * Adds XML load and save on top of LockedFileStream, plus static helpers that open a file without
 * the write flag. SaveXml rewrites from offset 0, truncates leftover bytes, then notifies handlers
 * registered through SetRecord.
 */
using Storage;
using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace Storage2 {
    internal class XmlFile : LockedFileStream, IDiskMetadata {
        /// <summary>
        /// this is invoked after save
        /// </summary>
        private SavedHandler writeCallBack;

        #region ctor

        public XmlFile(string path, bool create = false, int timeoutMs = 30000)
            : base(path, create, timeoutMs) {
        }

        private XmlFile(FileStream fs)
            : base(fs) {
        }

        #endregion

        /// <summary>
        /// call this when the XML is modified
        /// </summary>
        public delegate void SavedHandler(XmlDocument doc);

        /// <summary>
        /// Lock-free add: if another thread changed writeCallBack between the read and the swap,
        /// CompareExchange returns that newer value and the combine is retried on it.
        /// </summary>
        public void SetRecord(SavedHandler handler) {
            SavedHandler seen;
            SavedHandler current = writeCallBack;
            do {
                seen = current;
                current = Interlocked.CompareExchange(ref writeCallBack, (SavedHandler)Delegate.Combine(seen, handler), seen);
            } while (!ReferenceEquals(current, seen));
        }

        public void RemoveRecord(SavedHandler handler) {
            SavedHandler seen;
            SavedHandler current = writeCallBack;
            do {
                seen = current;
                current = Interlocked.CompareExchange(ref writeCallBack, (SavedHandler)Delegate.Remove(seen, handler), seen);
            } while (!ReferenceEquals(current, seen));
        }

        public void LoadXml(XmlDocument doc) {
            stream.Seek(0, SeekOrigin.Begin);
            doc.Load(stream);
        }

        /// <summary>
        /// Hides the base GetLength, so through an XmlFile reference this returns a reader from the
        /// start of the file, while a cast to LockedFileStream still returns the length.
        /// </summary>
        public new XmlReader GetLength() {
            stream.Seek(0, SeekOrigin.Begin);
            return XmlReader.Create(stream);
        }

        public new XmlWriter TruncateToPosition() {
            base.TruncateToPosition();
            stream.Seek(0, SeekOrigin.Begin);
            return XmlWriter.Create(stream);
        }

        public void SaveXml(XmlDocument doc) {
            stream.Seek(0, SeekOrigin.Begin);
            doc.Save(stream);

            base.TruncateToPosition();

            // The handler is read once into a local, so a concurrent RemoveRecord cannot null it
            // between the check and the call. A handler that throws is ignored, but it stops any
            // handlers after it.
            var handler = writeCallBack;
            if (handler != null) {
                try { handler(doc); }
                catch { }
            }
        }

        /// <summary>
        /// Writes from the current stream position; default settings leave the stream open when the
        /// writer is disposed.
        /// </summary>
        public XmlWriter CreateXmlWriter() {
            return XmlWriter.Create(stream);
        }

        public static XmlDocument LoadDocument(string path, int timeoutMs = 30000) {
            using (FileStream fs = OpenWithRetry(path, false, FileMode.Open, timeoutMs)) {
                XmlDocument doc = new XmlDocument();
                doc.Load(fs);
                return doc;
            }
        }

        /// <summary>
        /// Resolves bare names like the LockedFileStream constructor, but opens without the write
        /// flag and with a 5 second default timeout; LoadDocument and OpenReader use the path as
        /// given.
        /// </summary>
        public static XmlFile OpenFile(string path, int timeoutMs = 5000) {
            if (!path.Contains(Path.DirectorySeparatorChar))
                path = Path.Combine(ObtaLio.Common.ConfigBaseDirectory, path);
            FileStream fs = OpenWithRetry(path, false, FileMode.Open, timeoutMs);
            return new XmlFile(fs);
        }

        public static XmlReader OpenReader(string path, int timeoutMs = 30000) {
            FileStream fs = null;
            try {
                fs = OpenWithRetry(path, false, FileMode.Open, timeoutMs);
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.CloseInput = true;
                XmlReader reader = XmlReader.Create(fs, settings);
                // CloseInput makes the reader own the stream, so fs is cleared to keep the catch
                // from disposing it.
                fs = null;
                return reader;
            }
            catch {
                if (fs != null)
                    fs.Dispose();
                throw;
            }
        }
    }
}
