using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using SS = System.Net.Sockets.SocketException;

namespace ObtaLio {
 // Communication context that sends a command as a DxComMessage and deals with the response
 public class DxComCommandContext : INotifyCompletion {
  public DxComEndpoint endpoint;
  public DxComMessage msg;
  internal UInt32 xid;
  internal bool server; // A flag indicating whether this command context is for the server side.
  internal bool completed;
  internal bool completed_done;
  internal Thread owner_thread; // Waiter or null

  // The final response message (null if errored or not completed yet) (See also "Complete").
  public DxComMessage final_response;

  // Flag indicating that the command has completed. The result is waiting to be retrieved.
  public bool Completed { get { return completed; } }
  // Indicates whether this command is not owned by the current thread.
  public bool Pending { get { return owner_thread != Thread.CurrentThread; } }
  // Indicates that the current thread owns the command and it hasn't completed yet.
  public bool SyncIncomplete { get { return !Pending && !completed; } }

  /// <summary>
  /// With the default null, Pending is true on every thread.
  /// </summary>
  public void SetOwnerThread(Thread owner = null) {
   owner_thread = owner;
  }

  // Raised on status messages (usually empty initial messages to indicate that a
  // command has been accepted for handling).
  public event MessageDelegate RaiseOnStatus;

  // Raised on progress messages (i.e. more coming).
  public event MessageDelegate RaiseOnProgress;

  // Raised on completion (all responses recieved).
  public event MessageDelegate RaiseOnCompleted;

  // A command that will be submitted on the endpoint
  public DxComCommandContext(DxComMessage message) {
   this.endpoint = null;
   this.msg = message;
   this.server = false;
   this.completed = false;
   this.completed_done = false;
   this.final_response = null;
  }

  // Wait for the command to be completed. Throw a timeout exception if the command
  // doesn't complete after the given number of milliseconds.
  public void Wait(int timeout_msec = -1) {
   // Waiting and pulsing share this lock, so a completion cannot slip in between the check and the
   // wait.
   lock (this) {
    if (completed_done) return;
    if (timeout_msec < 0) Monitor.Wait(this);
    else {
     if (!Monitor.Wait(this, timeout_msec)) {
      throw new TimeoutException();
     }
    }
   }
  }

  // Handle a response to this command. Called by the endpoint when the a
  // relevant response is received.
  internal void GotResponse(DxComMessage response) {
   bool raised_final = false;
   MessageDelegate rd = null;
   // A null response counts as final and ends the command with final_response null.
   if (response == null || response.IsFinal) {
    lock (this) { completed = true; final_response = response; }
    raised_final = true;
    rd = RaiseOnCompleted;
   }
   else if (response.IsStatus) rd = RaiseOnStatus;
   else rd = RaiseOnProgress;
   // Handlers run outside the lock. completed is already set, so AddCompletionHandler returns
   // false from this point on.
   try {
    if (rd != null) rd(this, response);
   }
   finally {
    // N.B. ONLY handlers invoked from here should be run before this block.
    // We will want to block other command handlers (such as Abort) until this is done
    // but not before this method returns.
    if (raised_final) {
     // Setting completed_done only after the handler has run means Wait returns only once
     // completion handlers are finished. Clearing the events drops the handler references.
     lock (this) {
      completed_done = true;
      owner_thread = null;
      this.RaiseOnProgress = null;
      this.RaiseOnStatus = null;
      this.RaiseOnCompleted = null;
      Monitor.PulseAll(this);
     }
    }
   }
  }

  // Can be called as a respond to a command that this endpoint is serving
  public void SendResponse(DxComMessage response) {
   // On the client side the response is delivered locally rather than sent.
   if (!server) GotResponse(response);
   else {
    response.XID = xid;
    // Non-final responses are only submitted, and the context stays open for more.
    if (response != null && (!response.IsResponse || !response.IsFinal)) {
     endpoint.Submit(response);
     return;
    }
    try {
     endpoint.Submit(response);
    }
    finally {
     // We make sure to end the context even if submit throws an exception.
     MessageDelegate r_completed = null;
     lock (this) {
      // Only the first final response reads the completion handler. Without one, the context ends
      // as soon as Submit returns.
      if (!completed) {
       // If the "Complete" callback isn't set, we wait for the message to send before ending the call
       r_completed = RaiseOnCompleted;
       if (r_completed == null) {
        completed_done = true;
        owner_thread = null;
       }
      }
      completed = true;
      RaiseOnCompleted = null; RaiseOnProgress = null; RaiseOnStatus = null;
      Monitor.PulseAll(this);
     }
     // This completion handler is called after the message has been submitted.
     if (r_completed != null) {
      try { r_completed(this, response); } catch (Exception e) {
       if (DxComEndpoint.UnhandledExceptionHandler != null) {
        DxComEndpoint.UnhandledExceptionHandler(e);
       }
      }
      finally {
       lock (this) {
        completed_done = true; owner_thread = null;
        Monitor.PulseAll(this);
       }
      }
     }
    }
   }
  }

  public void Complete(int status, params string[] info) {
   var response = msg.CreateResponse(true);
   response.Status = status;
   response.Params.AddRange(info);
   // Only SocketException is swallowed; any other failure reaches the caller.
   try { SendResponse(response); }
   catch (SS) {
    // Sometimes an error will go across on which the client already aborted.
    // This is probably not a serious problem, so we catch the error on SEND.
   }
  }

  // Provide abort functionality for this message context.
  public void Abort() {
   endpoint.AbortCommand(this);
  }

  // When you use this to bind a command to an awaitable, don't use the command after that.
  public bool AddCompletionHandler(MessageDelegate handler) {
   lock (this) {
    // Returning false means the caller must run its handler itself, as OnCompleted does.
    if (completed) return false;
    RaiseOnCompleted += handler;
    return true;
   }
  }

  public void RemoveCompletionHandler(MessageDelegate handler) {
   lock (this) {
    if (!completed) RaiseOnCompleted -= handler;
   }
  }

  public DxComCommandContext GetAwaiter() { return this; }
  public void OnCompleted(Action continuation) {
   bool b = AddCompletionHandler(delegate (DxComCommandContext xcmd, DxComMessage xmsg) {
    continuation();
   });
   // If the command is already complete, the continuation runs synchronously on the calling
   // thread.
   if (!b) continuation();
  }
  public bool IsCompleted { get { return completed; } }
  public DxComMessage GetResult() { return final_response; }

  public delegate void MessageDelegate(DxComCommandContext cmd, DxComMessage msg);
 }
}
