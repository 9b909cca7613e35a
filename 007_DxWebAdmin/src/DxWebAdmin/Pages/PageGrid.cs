// Fills the table that DxDataGrid shows for the list pages (VhostView, TunnelView, StorTree, PolicyView, ProcessManager):
// one header a column, one row an entity; a click on a row runs the row's action (usually selecting it in the action pane).
namespace DxWebAdmin.Pages
{
    static class PageGrid
    {
        public static void Fill(GridData grid, string title, string[] headers, IEnumerable<(string[] Cells, Action Click)> rows)
        {
            grid.Title = title;
            grid.Header_Row_Class = "row";
            grid.Headers.Clear();
            grid.Rows.Clear();
            foreach (var h in headers)
                grid.Headers.Add(new GridHeader() { HeaderText = h, isSortable = true, icon_class = "col borderfull" });
            foreach (var (cells, click) in rows)
            {
                var row = new GridRow() { icon_class = "row" };
                foreach (var c in cells)
                    row.CellValue.Add(new Entry() { text = c, icon_class = "col borderfull", onclick = click });
                grid.Rows.Add(row);
            }
        }
    }
}
