using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DxWebAdmin.Shared;

/// <summary>
/// Shows a Bootstrap dialog containing a message and some buttons.
/// </summary>
public class MessageBox : ComponentBase
{
  /// <summary>
  /// True while an awaited OnResult task runs. During that time the buttons are disabled, the
  /// dialog cannot be dismissed, the backdrop is static and the clicked button shows a spinner.
  /// </summary>
  bool busy;
  /// <summary>
  /// Once set, Show becomes false, and the Dialog's OnHidden then runs HideModal.
  /// </summary>
  bool closing;
  ElementReference default_button;
  List<ButtonInfo> options = new();
  /// <summary>
  /// Label of the clicked button. It stays null when the dialog is dismissed, which is how
  /// HideModal tells a dismissal from a click.
  /// </summary>
  string? result;

  /// <summary>
  /// Sets the message box title.
  /// </summary>
  [Parameter]
  [Obfuscation(Exclude = true, Feature = "renaming")]
  public string? Title { get; set; }

  /// <summary>
  /// Sets the message box message.
  /// </summary>
  [Parameter]
  [Obfuscation(Exclude = true, Feature = "renaming")]
  public string? Message { get; set; }

  /// <summary>
  /// Sets the message box message as Markup.
  /// </summary>
  [Parameter]
  [Obfuscation(Exclude = true, Feature = "renaming")]
  public MarkupString MessageMarkup { get; set; }

  /// <summary>
  /// Sets the message box options.
  /// </summary>
  [Parameter]
  [Obfuscation(Exclude = true, Feature = "renaming")]
  public string Options { get; set; } = "Close";

  /// <summary>
  /// Sets the message box dialog size (sm, md or lg).
  /// </summary>
  [Parameter]
  [Obfuscation(Exclude = true, Feature = "renaming")]
  public string DlgSize { get; set; } = "sm";

  /// <summary>
  /// Sets the message box result handler.
  /// </summary>
  [Parameter]
  [Obfuscation(Exclude = true, Feature = "renaming")]
  public Func<string, Task>? OnResult { get; set; }

  /// <summary>
  /// Sets the message box close handler.
  /// </summary>
  [Parameter]
  [Obfuscation(Exclude = true, Feature = "renaming")]
  public Action? OnClose { get; set; }

  /// <summary>
  /// Builds the dialog with its message and buttons.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    __builder.OpenComponent<Dialog>(0);
    __builder.AddAttribute(1, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Title));
    __builder.AddAttribute(2, "Show", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(!closing));
    __builder.AddAttribute(3, "Dismissible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(!busy));
    __builder.AddAttribute(4, "StaticBackdrop", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(busy));
    __builder.AddAttribute(5, "OnShown", ((Action)(
            DialogShown
            )));
    __builder.AddAttribute(6, "OnHidden", ((Action)(
            HideModal
            )));
    __builder.AddAttribute(7, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(DlgSize));
    __builder.AddAttribute(8, "Body", (RenderFragment)((__builder2) => {
      // MessageMarkup takes precedence over Message. With neither set, a fixed placeholder text is
      // shown.
      if (!string.IsNullOrEmpty(MessageMarkup.Value))
        __builder2.AddContent(9, MessageMarkup);
      else if (!string.IsNullOrEmpty(Message))
        __builder2.AddContent(10, Message);
      else
        __builder2.AddContent(11, "No message has been set.");
    }));
    __builder.AddAttribute(12, "Footer", (RenderFragment)((__builder2) => {
      // Buttons render in the order of options, which is the Options string reversed, and tabindex
      // counts down from the button count. For example, "Yes,No" renders No with tabindex 2, then
      // Yes with tabindex 1.
      int n = options.Count();
      foreach (var _button in options)
      {
        string opt = _button.text.Value!;
        string color_class = $"btn btn-{_button.color_class}";
        // Only the default button captures its element reference, so DialogShown can focus it.
        // Otherwise both branches render the same button.
        if (_button.focus)
        {
          __builder2.OpenElement(13, "button");
          __builder2.AddAttribute(14, "type", "button");
          __builder2.AddAttribute(15, "class", color_class);
          __builder2.AddAttribute(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                          () => { ButtonClicked(opt); }
                          ));
          __builder2.AddAttribute(17, "tabindex", n);
          __builder2.AddAttribute(18, "disabled", busy);
          __builder2.AddElementReferenceCapture(19, (__value) => {
            default_button = __value;
          }
          );
          // The spinner marks only the clicked button, and only while its handler is pending.
          if (busy && result == opt)
          {
            __builder2.AddMarkupContent(20, "<span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>");
          }
          __builder2.AddContent(21, _button.text);
          __builder2.CloseElement();
        }
        else
        {
          __builder2.OpenElement(22, "button");
          __builder2.AddAttribute(23, "type", "button");
          __builder2.AddAttribute(24, "class", color_class);
          __builder2.AddAttribute(25, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                             () => { ButtonClicked(opt); }
                            ));
          __builder2.AddAttribute(26, "tabindex", n);
          __builder2.AddAttribute(27, "disabled", busy);
          if (busy && result == opt)
          {
            __builder2.AddMarkupContent(28, "<span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>");
          }
          __builder2.AddContent(29, _button.text);
          __builder2.CloseElement();
        }
        n--;
      }
    }));
    __builder.CloseComponent();
  }

  /// <summary>
  /// Provides information about a message box button.
  /// </summary>
  private class ButtonInfo
  {
    public MarkupString text;
    public bool focus;
    public string? color_class;
  }

  /// <summary>
  /// Called when a button has been clicked.
  /// </summary>
  /// <param name="opt"></param>
  /// <returns></returns>
  async Task ButtonClicked(string opt)
  {
    // result is set before OnResult runs, so the busy render puts the spinner on this button and
    // HideModal does not report the box a second time. Exceptions from OnResult are logged and the
    // box still closes. closing is set only after the handler finishes, so the dialog stays open
    // and busy until then.
    result = opt;
    if (OnResult is not null)
    {
      busy = true;
      try // Protected against errors
      {
        var t = OnResult(result);
        // A handler that completes synchronously causes no intermediate render and no spinner.
        if (!t.IsCompleted)
        {          // Give opportunity to redraw
          StateHasChanged();
          await t;
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("Caught exception: {0}", ex);
      }
      busy = false;
    }
    closing = true;
    StateHasChanged();
  }

  /// <summary>
  /// Called when a message box dialog has been shown.
  /// </summary>
  void DialogShown()
  {
    // Runs once the dialog is visible. Focus goes to the button marked '*' or, without a mark, to
    // the first label in the Options string. Any exception thrown here is ignored.
    try
    {
      default_button.FocusAsync();
    }
    catch { }
  }

  /// <summary>
  /// Called to hide modal.
  /// </summary>
  async void HideModal()
  {
    // Removes this box from App before notifying. A dismissal reaches OnResult here with a null
    // result, so OnResult is never called twice for one box: ButtonClicked calls it on a click,
    // this method otherwise. OnClose always comes last.
    App.RemoveComponent(GetType());
    if (result is null && OnResult is not null)
    {
      try // Protected against errors.
      {
        await OnResult(result!);
      }
      catch (Exception ex)
      {
        Console.WriteLine("Caught exception: {0}", ex);
      }
    }
    if (OnClose is not null)
    {
      try // Protected against errors.
      {
        OnClose();
      }
      catch (Exception ex)
      {
        Console.WriteLine("Caught exception: {0}", ex);
      }
    }
  }

  /// <summary>
  /// Called with parameters set (creates option buttons).
  /// </summary>
  protected override void OnParametersSet()
  {
    base.OnParametersSet();

    // Options is a comma-separated list of labels, each optionally ending in "[style]". The style
    // becomes btn-style, and a leading '*' marks the default button. For example,
    // "Cancel,OK[*success]" gives OK as btn-success with focus, then Cancel as btn-secondary.
    options = new();
    int focus_index = -1;
    int b = 0;
    foreach (var _s in Options.Split(',').Reverse())
    {
      string str = _s;
      string? style = null;
      if (_s.EndsWith(']'))
      {
        int j = _s.LastIndexOf('[');
        // The '[' must have at least one character before it, so "[danger]" alone stays a label as
        // written. "[*]" only marks focus and keeps the default color.
        if ((j > 0))
        {
          str = _s.Substring(0, j);
          style = _s.Substring(j + 1, _s.Length - j - 2);
          if (style.StartsWith('*'))
          {
            // The list is reversed, so with several '*' marks the one earliest in the Options
            // string wins.
            focus_index = b;
            style = style.Substring(1);
          }
          if (string.IsNullOrEmpty(style))
            style = null;
        }
      }
      options.Add(new ButtonInfo() { text = (MarkupString)str, color_class = style });
      b++;
    }
    // Without a '*', the last list entry, which is the first label in Options, is the default.
    // Split always yields at least one item, so the index is valid even for an empty string.
    if (focus_index < 0)
      focus_index = options.Count - 1;
    options[focus_index].focus = true;
    for (int a = 0; a < options.Count; a++)
    {
      // Unstyled buttons get primary for the default and secondary for the others.
      if (options[a].color_class is null)
        options[a].color_class = options[a].focus ? "primary" : "secondary";
    }
  }

  /// <summary>
  /// Class to control success completions.
  /// </summary>
  public class ResultWaiter : System.Runtime.CompilerServices.INotifyCompletion
  {
    /// <summary>
    /// Minimal awaitable for callbacks. SetCompleted runs waiting continuations synchronously on
    /// the calling thread. A continuation registered after completion runs inline at once.
    /// </summary>
    bool complete;
    List<Action>? completions;

    /// <summary>
    /// Called to set the completion (no return value).
    /// </summary>
    public void SetCompleted()
    {
      complete = true;
      if (completions is not null)
      {
        // The list is detached before the loop, so each continuation runs once even if
        // SetCompleted is called again from inside one.
        var items = completions;
        completions = null;
        foreach (Action continuation in items)
        {
          continuation();
        }
      }
    }

    /// <summary>
    /// Returns a waiter as "awaitable" to allow the caller to block using await.
    /// </summary>
    /// <returns>this</returns>
    public ResultWaiter GetAwaiter() { return this; }
    /// <summary>
    /// Called to install a completion action.
    /// </summary>
    /// <param name="continuation">The action to call when the completion is signalled.</param>
    public void OnCompleted(Action continuation)
    {
      if (complete)
        continuation();
      else
      {
        if (completions is null)
          completions = new();
        completions.Add(continuation);
      }
    }
    /// <summary>
    /// True if the awaiter is completed.
    /// </summary>
    public bool IsCompleted { get { return complete; } }

    /// <summary>
    /// Called by the compiler to return the result of the "await" being called on this waiter.
    /// </summary>
    /// <returns>returns null</returns>
    public object? GetResult() { return null; }
  }

  /// <summary>
  /// Class to control success completions with a result value (T is the result type).
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class ResultWaiter<T> : System.Runtime.CompilerServices.INotifyCompletion
  {
    /// <summary>
    /// Same protocol as ResultWaiter. A second SetCompleted replaces the stored result but reruns
    /// no continuation.
    /// </summary>
    bool complete;
    T? result;
    List<Action>? completions;

    /// <summary>
    /// Called to set completion.
    /// </summary>
    /// <param name="result"></param>
    public void SetCompleted(T? result)
    {
      complete = true;
      this.result = result;
      if (completions is not null)
      {
        var items = completions;
        completions = null;
        foreach (Action continuation in items)
        {
          continuation();
        }
      }
    }

    /// <summary>
    /// Returns the waiter as an "awaitable".
    /// </summary>
    /// <returns></returns>
    public ResultWaiter<T> GetAwaiter() { return this; }

    public void OnCompleted(Action continuation)
    {
      if (complete)
        continuation();
      else
      {
        if (completions is null)
          completions = new();
        completions.Add(continuation);
      }
    }

    public bool IsCompleted { get { return complete; } }

    /// <summary>
    /// Called by compiler to return the result of the awaited call.
    /// </summary>
    /// <returns></returns>
    public T? GetResult() { return result; }
  }

  /// <summary>
  /// Opens a box through App.AddComponent with name/value parameter pairs, and returns the clicked
  /// label, or null if dismissed. It awaits OnClose before the result, so the caller resumes only
  /// after HideModal has removed the box; the result waiter is already complete by then. Null
  /// options mean a single Close button.
  /// </summary>
  static public async Task<string?> Show(string title, string? message, string? options = null)
  {
    options ??= "Close";
    ResultWaiter<string> waiter = new();
    ResultWaiter waiter2 = new();
    App.AddComponent(typeof(MessageBox), new object[] { "Title", title, "Message", message!, "Options", options, 
      "OnResult", (Func<string,Task>)(async (val) => { waiter.SetCompleted(val); }), "OnClose", (Action)(() => { waiter2.SetCompleted(); }) });
    await waiter2;
    return await waiter;
  }

  /// <summary>
  /// Same as the string overload, with the message given as markup.
  /// </summary>
  static public async Task<string?> Show(string title, MarkupString message, string? options = null)
  {
    options ??= "Close";
    ResultWaiter<string> waiter = new();
    ResultWaiter waiter2 = new();
    App.AddComponent(typeof(MessageBox), new object[] { "Title", title, "MessageMarkup", message, "Options", options,
      "OnResult", (Func<string, Task>)(async (val) => { waiter.SetCompleted(val); }), "OnClose", (Action)(() => { waiter2.SetCompleted(); }) });
    await waiter2;
    return await waiter;
  }
}
