/*
 * Opens a file through AppFiles.LockedFileOpen, retrying on failure, and holds the stream and its
 * lock until Dispose. Subclasses work through BaseStream: a write starts at offset 0, and
 * TrimToPosition then cuts or blanks what is left of the old content, so a shorter write leaves no
 * stale tail.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Cluster;

namespace App.Persistence
{
  /////////////////////
  /// Data Structures

  /// <summary>
  /// Wrapper class for concurrent file access
  /// </summary>
  internal class LockedFile : IDisposable
  {

    protected FileStream BaseStream;

    /// <summary>
    /// Initializes the file lock instance as well as its path.
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="create"></param>
    /// <param name="lockTimeout"></param>
    public LockedFile(string filename, bool create = false, int lockTimeout = 30000)
    {
      // A name with no directory separator is resolved under AppFiles.WorkDirectory.
      if (!filename.Contains(Path.DirectorySeparatorChar)) {
        filename = Path.Combine(AppFiles.WorkDirectory, filename);
      }
      this.BaseStream = OpenFile(filename, true, create ? FileMode.OpenOrCreate : FileMode.Open, lockTimeout);
    }

    /// <summary>
    /// Adopts a stream opened elsewhere, as XmlFile.Open does with a read-only stream.
    /// </summary>
    protected LockedFile(FileStream sfs)
    {
      this.BaseStream = sfs;
    }

    public bool IsEmpty
    {
      get
      {
        return BaseStream.Length <= 0;
      }
    }

    public long Length
    {
      get
      {
        return BaseStream.Length;
      }
    }

    /// <summary>
    /// Open a shared file with a retry
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="write"></param>
    /// <param name="mode"></param>
    /// <param name="lockTimeout"></param>
    /// <returns></returns>
    protected static FileStream OpenFile(string filename, bool write, FileMode mode, int lockTimeout = -1)
    {
      // Allows ten attempts. Each IOException uses one try and then sleeps 500 ms, and the tenth
      // failure is rethrown, so there are at most nine sleeps, 4.5 seconds, plus any lock wait.
      int tries = 10;
      while (true)
      {
        FileStream sfs = null;
        bool success = false;
        try
        {
          sfs = AppFiles.LockedFileOpen(filename, mode, write, lockTimeout);
          success = true;

          return sfs;
        }
        catch (FileNotFoundException)
        {
          // These catches must come before IOException, from which both exceptions derive, so a
          // missing file or directory fails at once instead of being retried.
          throw;
        }
        catch (DirectoryNotFoundException)
        {
          throw;
        }
        catch (IOException)
        {
          if (--tries <= 0) {
            throw;
          }
          System.Threading.Thread.Sleep(500);
          continue;
        }
        catch (TimeoutException te)
        {
          // Timeouts are not retried; they are rethrown with the file name added.
          throw new TimeoutException($"Timeout waiting for file lock on {filename}", te);
        }
        finally
        {
          if (sfs != null && !success)
          {
            try { sfs.Dispose(); } catch { }
          }
        }
      }
    }

    /// <summary>
    /// Dispose the file lock instance. Should explicitly close the file, releasing the file lock.
    /// </summary>
    public void Dispose()
    {
      if (BaseStream != null)
      {
        BaseStream.Dispose();
        BaseStream = null;
      }
    }

    public void WriteBytes(byte[] data)
    {
      BaseStream.Seek(0, SeekOrigin.Begin);
      BaseStream.Write(data, 0, data.Length);
      TrimToPosition();
    }

    protected void TrimToPosition()
    {
      long size = BaseStream.Position;
      if (size < BaseStream.Length)
      {
        try
        {
          BaseStream.SetLength(size);
        }
        catch
        {
          // If the file cannot be shortened, the tail is overwritten with zeros and the length
          // stays the same: at position 100 with length 10,000, the 9,900 bytes are written as
          // 4096, 4096 and 1708.
          byte[] buffer = new byte[4096];
          int remaining = (int)(BaseStream.Length - size);
          while (remaining > 0)
          {
            int count = remaining > buffer.Length ? buffer.Length : remaining;
            BaseStream.Write(buffer, 0, count);
            remaining -= count;
          }
        }
      }
      // Flush(false) passes buffered bytes to the operating system without forcing them to disk.
      BaseStream.Flush(false);
    }
  }

}
