// The table model that DxDataGrid renders.
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

namespace ObtaLio
{
    public enum CheckState { INVALID, TRUE, FALSE }

    public enum DataTypes { TEXT, CHECKBOX, MARKUP }

    public class GridData
    {
        public List<GridHeader> Headers = new List<GridHeader>();
        public List<GridRow> Rows = new List<GridRow>();
        public string Title, Table_Class, Title_Row_Class, Title_Cell_Class, Header_Row_Class, Header_Style, Row_Style;
        public bool ScrollBar;
    }

    public class GridRow
    {
        public List<Entry> CellValue = new List<Entry>();
        public string icon_class;
    }

    public class GridHeader
    {
        public string HeaderText, icon_class;
        public bool isSortable, isSort, isCheckbox, isChecked;
        public Action onclick;
    }

    public class Entry
    {
        public string text, icon_class;
        public Action onclick;
        public MarkupString Markup;
        public bool isCheckbox;
        public CheckState isChecked;
        public DataTypes cellType;
    }
}
