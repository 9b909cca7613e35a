/*
 * Shows every credential held by the service as a four-column grid of name, description, type and
 * login, and rebuilds it whenever the service raises its tree-update event. Clicking any cell of a
 * row selects that credential in the action bar.
 */
using ObtaLio; using System.Reflection; namespace DxWebAdmin.Pages {

  [Route("/credentials")]
  public partial class Credentials : ComponentBase, IDisposable {

    [Inject] NavigationManager NavigationManager { get; set; } = null!;
    public GridData Contents = new GridData();


    public class dataElement
    {
      [Obfuscation(Feature="renaming", Exclude = true)] public string Name = "";
      [Obfuscation(Feature="renaming", Exclude = true)] public string Description = "";
      [Obfuscation(Feature="renaming", Exclude = true)] public string Login = "";
      [Obfuscation(Feature="renaming", Exclude = true)] public string CredType = "";
    }

 
    protected override void OnInitialized() {
      base.OnInitialized();
      App.Serv.RaiseOnTreeUpdate += UpdateData;
      // OnParametersSet also calls UpdateView, so the first load builds the grid twice; both
      // passes clear the grid before refilling it, so rows are not duplicated.
      UpdateView();
    }

    protected override void OnParametersSet()
    {
      base.OnParametersSet();
      UpdateView();
    }

    protected void UpdateData()
    {
      // Any exception is swallowed without logging, and the grid is left as it was when the
      // exception occurred.
      try
      {
        Contents.Title = "Credentials";
        // add some headers 
        Contents.Headers.Clear();
        GridHeader header1 = new GridHeader();
        header1.HeaderText = "Name";
        header1.isSortable = true;

        GridHeader header2 = new GridHeader();
        header2.HeaderText = "Description";
        header2.isSortable = true;

        GridHeader header3 = new GridHeader();
        header3.HeaderText = "Type";
        header3.isSortable = true;

        GridHeader header4 = new GridHeader();
        header4.HeaderText = "Login";
        header4.isSortable = true;
        
        Contents.Headers.Add(header1);
        Contents.Headers.Add(header2);
        Contents.Headers.Add(header3);
        Contents.Headers.Add(header4);


        // Cleared before refilling so that each tree update replaces the rows.
        Contents.Rows.Clear();
        foreach (var de in App.Serv.cCredentials.Values)
        {  
          GridRow row = new GridRow(); 
          // Each cell in a row shares this handler, which selects the credential by name.
          var a = new Action(() => { App.ActionBar.SetTree(de.Name, DxStatus.Active, DxType.cCredentials); });  
 
          Entry e = new();  e.text = de.Name; e.onclick = a;
          row.CellValue.Add(e); 

          Entry e2 = new(); e2.text = de.Description; e2.onclick = a;
          row.CellValue.Add(e2);

          // Type comes before Login to match the header order.
          Entry e3 = new(); e3.onclick = a; e3.text = de.CredType; 
          row.CellValue.Add(e3);

          Entry e4 = new(); e4.text = de.Login; e4.onclick = a; 
          row.CellValue.Add(e4);
          Contents.Rows.Add(row);
        }
        this.StateHasChanged();
      }
      catch (Exception) { }
    }

    public void Dispose()
    {
      // Stops tree updates from calling UpdateData on this instance after it is disposed.
      App.Serv.RaiseOnTreeUpdate -= UpdateData;
    } 

    private void UpdateView()
    {
      // An empty name clears the action bar selection while keeping the credentials tree type.
      App.ActionBar.SetTree("", DxStatus.Active, DxType.cCredentials);
      UpdateData();
    }

  } }
