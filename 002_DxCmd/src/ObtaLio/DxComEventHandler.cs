using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ObtaLio
{

/**
 * <summary>
 * Single thread event loop for DxCom endpoints in synchronous mode: waits for the sockets
 * of its endpoints to become readable (ProcessInbound) or writable while they have data
 * queued (ProcessOutbound), and runs timers.  ProcessEvents() returns when no endpoint is
 * active any more.
 * </summary>
 */
public class DxComEventHandler
{
  public class TimerEntry
  {
    public delegate void TimerFunction(DxComEventHandler evh, TimerEntry timer);
    internal readonly TimerFunction callback;
    internal DateTime due;
    internal bool armed;
    public TimerEntry(TimerFunction callback) { this.callback = callback; }
  }

  private readonly object _sync = new object();
  private readonly List<DxComSocketBase> _endpoints = new List<DxComSocketBase>();
  private readonly HashSet<DxComSocketBase> _writers = new HashSet<DxComSocketBase>();
  private readonly List<TimerEntry> _timers = new List<TimerEntry>();
  private readonly Socket _wake;
  private bool _stopped;

  /** <summary>False once Stop() was called.</summary> */
  public bool IsRunning => !_stopped;

  public DxComEventHandler()
  {
    // A UDP socket connected to itself: one byte sent to it wakes the Select() up.
    _wake = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    _wake.Bind(new IPEndPoint(IPAddress.Loopback, 0));
    _wake.Connect(_wake.LocalEndPoint);
    _wake.Blocking = false;
  }

  public void AddEndpoint(DxComSocketBase ep)
  {
    lock (_sync) {
      if (!_endpoints.Contains(ep)) _endpoints.Add(ep);
      ep.EventHandler = this;
    }
    Wake();
  }

  /** <summary>The endpoint has outbound data (or has lost its connection): look at it again.</summary> */
  public void KickEventThread(DxComSocketBase ep)
  {
    lock (_sync) _writers.Add(ep);
    Wake();
  }

  public void AddTimer(TimerEntry timer, int milliseconds)
  {
    lock (_sync) {
      timer.due = DateTime.UtcNow.AddMilliseconds(milliseconds);
      if (!timer.armed) _timers.Add(timer);
      timer.armed = true;
    }
    Wake();
  }

  public void RemoveTimer(TimerEntry timer)
  {
    lock (_sync) {
      timer.armed = false;
      _timers.Remove(timer);
    }
  }

  /** <summary>Drops the endpoints; their owner adds those that stay.</summary> */
  public void Clear()
  {
    lock (_sync) _endpoints.Clear();
  }

  /** <summary>Ends ProcessEvents().</summary> */
  public void Stop()
  {
    _stopped = true;
    Wake();
  }

  private void Wake()
  {
    try { _wake.Send(new byte[1]); } catch (SocketException) {} catch (ObjectDisposedException) {}
  }

  public void ProcessEvents() => ProcessEvents(false);

  /** <summary>Runs until no endpoint is active, or with untilStopped until Stop().</summary> */
  public void ProcessEvents(bool untilStopped)
  {
    var drain = new byte[64];
    try {
      for (;;) {
        List<Socket> readers = new List<Socket> { _wake }, writers = new List<Socket>();
        var bysock = new Dictionary<Socket, DxComSocketBase>();
        int wait_us = -1;
        lock (_sync) {
          _endpoints.RemoveAll(ep => !ep.IsActive);
          if (_stopped || (_endpoints.Count == 0 && !untilStopped)) return;
          foreach (var ep in _endpoints) {
            bysock[ep.Sock] = ep;
            readers.Add(ep.Sock);
            if (_writers.Contains(ep)) writers.Add(ep.Sock);
          }
          _writers.RemoveWhere(ep => !ep.IsActive);
          if (_timers.Count > 0) {
            double ms = (_timers.Min(t => t.due) - DateTime.UtcNow).TotalMilliseconds;
            wait_us = (int)Math.Max(0, Math.Min(ms, 60000)) * 1000;
          }
        }
        try {
          Socket.Select(readers, writers.Count > 0 ? writers : null, null, wait_us);
        } catch (ObjectDisposedException) {
          continue; // an endpoint closed its socket; it is inactive now
        } catch (SocketException) {
          continue;
        }
        lock (_sync) foreach (var s in writers) _writers.Remove(bysock[s]);
        foreach (var s in readers) {
          if (s == _wake) { while (_wake.Available > 0) _wake.Receive(drain); continue; }
          Run(bysock[s], true);
        }
        foreach (var s in writers) Run(bysock[s], false);
        RunTimers();
      }
    } finally {
      if (_stopped) _wake.Dispose();
    }
  }

  private void Run(DxComSocketBase ep, bool inbound)
  {
    try {
      if (inbound) ep.ProcessInbound();
      else if (ep.ProcessOutbound()) KickEventThread(ep);
    }
    catch (DxComConnectionLostException) { ep.Stop(); }
    catch (DxComProtocolError) { ep.Stop(); }
    catch (DxComMissingCryptographicKeyError) { ep.Stop(); }
    catch (ObjectDisposedException) { ep.Stop(); }
    catch (Exception e) {
      if (DxComEndpoint.UnhandledExceptionHandler != null) DxComEndpoint.UnhandledExceptionHandler(e);
    }
  }

  private void RunTimers()
  {
    List<TimerEntry> due;
    DateTime now = DateTime.UtcNow;
    lock (_sync) {
      due = _timers.Where(t => t.due <= now).ToList();
      foreach (var t in due) { t.armed = false; _timers.Remove(t); }
    }
    foreach (var t in due) {
      try { t.callback(this, t); }
      catch (Exception e) {
        if (DxComEndpoint.UnhandledExceptionHandler != null) DxComEndpoint.UnhandledExceptionHandler(e);
      }
    }
  }
}
}
