using System;
using System.IO;
using System.Xml;
using Cluster;

namespace App.Documents
{
  /// <summary>
  /// Interface to an Xml datafile
  /// </summary>
  internal class XmlFile : App.Persistence.LockedFile, App.Persistence.IXmlFile
  {
    public delegate void SaveHandler(XmlDocument xdoc);

    private event SaveHandler postAction;

    public void AddSaveHandler(SaveHandler handler)
    {
      postAction += handler;
    }

    public void RemoveSaveHandler(SaveHandler handler)
    {
      postAction -= handler;
    }

    /////////////////
    /// Constructors

    /// <summary>
    /// Initializes the file lock instance, as well as its path.
    /// </summary>
    /// <param name="filename"></param>
    public XmlFile(string filename, bool create = false, int lockTimeout = 30000)
      : base(filename, create, lockTimeout) 
    { 
    }

    private XmlFile(FileStream sfs) : base(sfs)
    {
    }

    /// <summary>
    /// Load a new instance of data
    /// </summary>
    public void LoadDocument(XmlDocument xdoc)
    {
      BaseStream.Seek(0, SeekOrigin.Begin);
      xdoc.Load(BaseStream);
    }

    /// <summary>
    /// Create new instance and returns an XML reader
    /// </summary>
    /// <returns></returns>
    public new XmlReader Length()
    {
      BaseStream.Seek(0, SeekOrigin.Begin);
      return XmlReader.Create(BaseStream);
    }

    /// <summary>
    /// Create new instance and returns an XML writer
    /// </summary>
    /// <returns></returns>
    public new XmlWriter TrimToPosition()
    {
      BaseStream.Seek(0, SeekOrigin.Begin);
      base.TrimToPosition();
      return XmlWriter.Create(BaseStream);
    }

    /// <summary>
    /// Save the xmldocument and call the save handlers on it
    /// </summary>
    /// <param name="xdoc"></param>
    public void SaveDocument(XmlDocument xdoc)
    {
      BaseStream.Seek(0, SeekOrigin.Begin);
      xdoc.Save(BaseStream);
      base.TrimToPosition();
      if (postAction != null) {
        try {
          postAction(xdoc);
        } catch {}
      }
    }

    public XmlWriter CreateRawWriter()
    {
      return XmlWriter.Create(BaseStream);
    }

    public static XmlDocument ReadDocument(string filename, int lockTimeout = 30000)
    {
      using (var sfs = OpenFile(filename, false, FileMode.Open, lockTimeout))
      {
        XmlDocument doc = new XmlDocument();
        doc.Load(sfs);
        return doc;
      }
    }

    /// <summary>
    /// Create new instance and load the file. Do this before calling anything else.
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="lockTimeout"></param>
    /// <returns></returns>
    public static XmlFile Open(string filename, int lockTimeout = 5000)
    {
      if (!filename.Contains(Path.DirectorySeparatorChar))
      {
        filename = Path.Combine(AppFiles.WorkDirectory, filename);
      }
      FileStream sfs = OpenFile(filename, false, FileMode.Open, lockTimeout);
      return new XmlFile(sfs);
    }


    public static XmlReader OpenReader(string filename, int lockTimeout = 30000)
    {
      FileStream sfs = null;
      try
      {
        sfs = OpenFile(filename, false, FileMode.Open, lockTimeout);
        System.Xml.XmlReaderSettings settings = new XmlReaderSettings();
        settings.CloseInput = true;
        var reader = XmlReader.Create(sfs, settings);
        sfs = null;
        return reader;
      }
      catch
      {
        if (sfs != null)
          sfs.Dispose();
        throw;
      }
    }
  }
}
