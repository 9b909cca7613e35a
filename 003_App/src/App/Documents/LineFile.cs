/*
 * Reads and rewrites a locked text file line by line, using the stream that LockedFile opens and
 * owns. Enumeration rewinds that stream and gives a LineEnumerator a reader that leaves the stream
 * open, so disposing the enumerator frees only the reader. The writers encode with
 * Encoding.Default, overwrite from offset 0 and cut the file at the end of the new text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App.Documents
{
  /// <summary>
  /// Class to open a text data file for reading.
  /// </summary>
  /// 
  internal class LineFile : App.Persistence.LockedFile, IEnumerable<string>
  {
    /// <summary>
    /// Initializes the file lock instance, as well as its path.
    /// </summary>
    /// <param name="filename"></param>
    public LineFile(string filename, bool create = false, int lockTimeout = 30000)
      : base(filename, create, lockTimeout) 
    { 
    }

    IEnumerator<string> IEnumerable<string>.GetEnumerator()
    {
      // Each enumeration rewinds the one shared stream, so starting a second enumeration moves the
      // position under a first one that is still running.
      BaseStream.Seek(0, SeekOrigin.Begin);
      return new LineEnumerator(new StreamReader(BaseStream, Encoding.Default, true, 1, true));
    }

    System.Collections.IEnumerator IEnumerable.GetEnumerator()
    {
      BaseStream.Seek(0, SeekOrigin.Begin);
      return new LineEnumerator(new StreamReader(BaseStream, Encoding.Default, true, 1, true));
    }

    class LineEnumerator : IEnumerator<string>
    {
      protected TextReader sr;
      protected string currentItem;
      protected bool disposed = false;

      public LineEnumerator(TextReader sr)
      {
        this.sr = sr;
      }

      string IEnumerator<string>.Current
      {
        get
        {
          return currentItem;
        }
      }

      object IEnumerator.Current
      {
        get
        {
          return currentItem;
        }
      }

      /// <summary>
      /// ReadLine returns null at end of input, which ends the loop; Current is null until the
      /// first call.
      /// </summary>
      bool IEnumerator.MoveNext()
      {
        currentItem = sr.ReadLine();
        return (currentItem != null);
      }

      /// <summary>
      /// To read the lines again, call GetEnumerator, which rewinds the stream.
      /// </summary>
      void IEnumerator.Reset()
      {
        throw new NotSupportedException();
      }

      protected virtual void ReleaseResources(bool disposing)
      {
        if (!this.disposed)
        {
          if (disposing)
          {
            if (sr != null)
            {
              sr.Dispose();
              sr = null;
            }
          }

          disposed = true;
        }
      }

      /// <summary>
      /// The finalizer passes false, so the reader is not touched from the finalizer thread.
      /// </summary>
      ~LineEnumerator()
      {
        this.ReleaseResources(false);
      }

      void IDisposable.Dispose()
      {
        this.ReleaseResources(true);
        GC.SuppressFinalize(this);
      }
    }

    public void WriteText(string text)
    {
      WriteBytes(Encoding.Default.GetBytes(text));
    }

    /// <summary>
    /// Save the file contents from a sequence of strings. Set the file pointer to 0 before doing so.
    /// </summary>
    /// <param name="lines"></param>
    public void WriteLines(IEnumerable<string> lines)
    {
      StringBuilder sb = new StringBuilder();
      foreach (string line in lines) {
        // AppendLine adds Environment.NewLine after every line, the last one included, so on
        // Windows "a" and "b" become "a\r\nb\r\n", six bytes; an empty sequence writes nothing and
        // SetLength then empties the file.
        sb.AppendLine(line);
      }
      byte[] data = Encoding.Default.GetBytes(sb.ToString());
      BaseStream.Seek(0, SeekOrigin.Begin);
      BaseStream.Write(data, 0, data.Length);
      BaseStream.SetLength(data.Length);
      BaseStream.Flush();
    }
  }

}
