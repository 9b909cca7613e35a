using System;
using App.Documents;

namespace App.Persistence
{
  internal class XmlDocumentCache
  {
    /// <summary>
    /// The most recently loaded document.
    /// </summary>
    public System.Xml.XmlDocument Document;

    /// <summary>
    /// Last modification time of the loaded file.
    /// </summary>
    private DateTime LastWriteTime;

    /// <summary>
    /// Last file length of the loaded file.
    /// </summary>
    private long FileLength;

    /// <summary>
    /// Filename of the document we are checking for changes.
    /// </summary>
    private string filename;

    public XmlDocumentCache(string filename)
    {
      this.filename = filename;
    }

    public bool Refresh(bool forceReload = false)
    {
      // The lock is held across the time check, the length check and the load, so all three
      // describe the same content.
      using (var stream = XmlFile.Open(filename, 5000))
      {
        DateTime newTime = System.IO.File.GetLastWriteTime(filename);
        long newLength = ((LockedFile)stream).Length;
        // A change is detected only through write time or length. The first call always loads.
        if (forceReload || Document == null || newTime != LastWriteTime || newLength != FileLength)
        {
          System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
          stream.LoadDocument(xdoc);
          LastWriteTime = newTime;
          FileLength = newLength;
          this.Document = xdoc;

          return true;
        }
      }

      return false;
    }

    public System.Xml.XmlDocument GetDocument()
    {
      // Returns the cached document when nothing changed. Open failures propagate.
      this.Refresh(forceReload: false);
      return Document;
    }
  }

}
