using Storage2;
using System;
using System.Xml;

namespace Storage {
    /// <summary>
    /// In memory copy of loaded XML file with changed time-stamp checker
    /// </summary>
    internal class XmlFileCache {
        public XmlDocument Document;
        private DateTime _lastDocWriteTime;
        private long _lastDocLength;
        private string _filePath;

        /// <summary>
        /// construct
        /// </summary>
        /// <param name="path">file path</param>
        public XmlFileCache(string path) {
            _filePath = path;
        }

        /// <summary>
        /// update in-memory XML file based on file time check
        /// </summary>
        /// <param name="forceRefresh">whether the refresh should ignore time-stamp checking</param>
        /// <returns>
        /// whether an update has been made, true for means in-memory XML has been updated,
        /// otherwise, false.
        /// </returns>
        public bool Refresh(bool forceRefresh = false) {
            using (XmlFile local = XmlFile.OpenFile(_filePath)) {
                DateTime dt = System.IO.File.GetLastWriteTime(_filePath);
                // The cast is needed because XmlFile hides GetLength with a method that returns an
                // XmlReader.
                long len = ((LockedFileStream)local).GetLength();

                // in all following conditions, we just reload file:
                // forceRefresh OR
                // Document is null OR
                // modified date changed OR
                // file size changed
                if (!forceRefresh && (Document != null &&
                    dt == _lastDocWriteTime && // compare doc mod date
                    len == _lastDocLength)) { // compare doc length
                    // Same timestamp and length keep the cached copy, so an edit that preserves
                    // both goes unseen.
                    return false;
                }
                // load doc
                XmlDocument doc = new XmlDocument();
                local.LoadXml(doc);
                // Stamps are stored only after a successful load, so a parse failure keeps the old
                // Document and the next call retries.
                _lastDocWriteTime = dt;
                _lastDocLength = len;
                Document = doc;
                return true;
            }
        }

        /// <summary>
        /// update in-memory XML file and return XmlDocument
        /// </summary>
        /// <returns></returns>
        public XmlDocument GetDocument() {
            // Every call reopens the file to compare stamps.
            Refresh(false);
            return Document;
        }
    }
}
