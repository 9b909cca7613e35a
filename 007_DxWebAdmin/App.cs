using DxWebAdmin.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace DxWebAdmin;

/// <summary>
/// The root component and the process-wide hub the pages and dialogs call: the connection, the cluster model,
/// the action pane, notifications, message boxes and the dialog container.
/// </summary>
public partial class App : ComponentBase
{
  public static DxAdminConnection ServerConn = new DxAdminConnection();
  public static DxCluster Serv = new DxCluster(ServerConn);
  internal static ActionMenuBuilder ActionBar = new ActionMenuBuilder();
  public static NotificationList Notifications = new NotificationList();
  public static string verbVHost = "Vhost", verbCluster = "Cluster", verbNode = "Node";
  public static bool isAdvanced, isCaseSen;
  public static ProductType Product = ProductType.DxEnterprise;

  public class dlgInfo
  {
    public string Header, Message, Title, iconsrc, mdSize;
    public List<string> Selection = new List<string>(), btns = new List<string>();
    public Action<string> completion;
    public bool isCentered, showIcon;
    public int maxHeight;
  }

  static App instance;
  [Inject] IJSRuntime JS { get; set; }
  DynamicContainer container;
  dlgInfo modal;
  bool modal_closing;

  protected override void OnInitialized()
  {
    instance = this;
  }

  public static void ShowModal(dlgInfo info)
  {
    instance.modal = info;
    instance.modal_closing = false;
    instance.StateHasChanged();
  }

  void ModalChoice(string choice)
  {
    var info = modal;
    modal_closing = true;
    StateHasChanged();
    info.completion?.Invoke(choice);
  }

  void ModalHidden()
  {
    modal = null;
    StateHasChanged();
  }

  public static void AddComponent(Type dlg, params object[] parms) { instance.container.AddComponent(dlg, parms); }

  public static void RemoveComponent(Type dlg) { instance.container.RemoveComponent(dlg); }

  public static void ShowAlert(string message) { SimpMsg(message, "Alert", "sm"); }

  public static void SimpMsg(string msg, string title, string size)
  {
    AddComponent(typeof(MessageBox), "Title", title, "Message", msg, "DlgSize", size);
  }

  public static void SimpYesNo(string msg, string title, DxComMessage cmd, bool refresh = true, Action done = null)
  {
    SimpYesNo(msg, title, async () =>
    {
      var r = await Serv.ExecuteCommandAsync(cmd);
      if (r.Status == 0)
        AddNotification(title + " succeeded", title, NotificationList.Severity.Success);
      else
        AddNotification(title + " failed:\n" + string.Join("\n", r.Params), title, NotificationList.Severity.Warning);
      done?.Invoke();
    }, refresh);
  }

  public static void SimpYesNo(string msg, string title, Func<Task> onYes, bool refresh = true)
  {
    AddComponent(typeof(MessageBox), "Title", title, "Message", msg, "Options", "Yes,No",
      "OnResult", (Func<string, Task>)(async (val) =>
      {
        if (val != "Yes")
          return;
        try
        {
          await onYes();
        }
        catch (Exception e)
        {
          WriteError(e, title);
        }
        if (refresh)
          Serv.UpdateParent();
      }));
  }

  public static void AddNotification(string text, string title, NotificationList.Severity severity)
  {
    Notifications.AddNotification(new NotificationList.NotificationEntry() { text = text, title = title, severity = severity });
  }

  public static void WriteError(Exception e, string message = "")
  {
    Console.WriteLine("{0} {1}", message, e);
    AddNotification(string.IsNullOrEmpty(message) ? e.Message : message + "\n" + e.Message, "Error", NotificationList.Severity.Error);
  }

  // .NET has no AES in the browser: there the same scheme runs in Web Crypto (dxSecrets in js/dxwebadmin.js).
  public static Task<string> Encrypt(string plain)
  {
    return OperatingSystem.IsBrowser() ? instance.JS.InvokeAsync<string>("dxSecrets.encrypt", plain).AsTask() : Task.FromResult(Common.Encrypt(plain));
  }

  public static Task<string> Decrypt(string text)
  {
    return OperatingSystem.IsBrowser() ? instance.JS.InvokeAsync<string>("dxSecrets.decrypt", text).AsTask() : Task.FromResult(Common.Decrypt(text));
  }
}
