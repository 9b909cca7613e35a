/*
 * Renders a paged, sortable grid of GridData rows as nested div elements, with an optional detail
 * block under the selected row. Rows flow from Contents into OrderedList, which OnParametersSet
 * copies in their given order and SortColumn reorders. UpdatePage then cuts the current page from
 * OrderedList into DisplayList, and BuildRenderTree walks DisplayList. The paging and sorting
 * handlers change PageIndex, ItemCountPage or the order and then call UpdatePage, which also
 * requests a re-render. PageTotal is recomputed from the row count and ItemCountPage when
 * parameters are set or the page size changes.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
#pragma warning disable CS8618
#pragma warning disable CS0108

namespace DxWebAdmin.Shared
{
    // DxDataGrid.razor.cs
    public class DxDataGrid : ComponentBase
    {
        [Obfuscation(Feature = "renaming", Exclude = true)][Parameter] public bool isSorted { get; set; } = false;
        /// <summary>
        /// The row under which the SubContents detail block is drawn; BuildRenderTree compares it
        /// with == against each row on the current page.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true)][Parameter] public GridRow SelectedRow { get; set; }
        /// <summary>
        /// Direction of the current sort. It picks the up or down arrow on the header whose isSort
        /// is set, and SortColumn reads it to decide whether a repeat click on the same column
        /// flips to descending.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true)][Parameter] public bool isAscending { get; set; } = true;
        [Obfuscation(Feature = "renaming", Exclude = true)][Parameter] 
        public GridData Contents 
        { 
            get
            { return _contents; } 
            set
            {
                _contents = value;
                // This only re-slices the page from the current OrderedList; OrderedList itself is
                // refilled from the new rows in OnParametersSet, which runs after parameters are
                // assigned.
                UpdatePage();
            }
        }
        [Obfuscation(Feature = "renaming", Exclude = true)][Parameter]
        public GridData SubContents
        {
            get
            { return _subcontents; }
            set
            {
                _subcontents = value;
                // Only a re-render is needed, because the detail block reads SubContents directly
                // while rendering and no list depends on it.
                StateHasChanged();
            }
        }
        /// <summary>
        /// Header text of the column clicked last. It is empty until the first sort, so the first
        /// click on any column sorts ascending.
        /// </summary>
        string SortText = "";
        /// <summary>
        /// Rows per page: 10, 25 or 50 from the selector, or -1 meaning all rows on one page.
        /// </summary>
        int ItemCountPage { get; set; } = 10;
        /// <summary>
        /// 1-based page number; the navigation handlers keep it between 1 and PageTotal.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true)][Parameter] public int PageIndex { get; set; } = 1;
        /// <summary>
        /// Number of pages, found by dividing the row count by ItemCountPage and rounding up; set
        /// to 1 when all rows are shown.
        /// </summary>
        int PageTotal = 1;
        /// <summary>
        /// Header index of the column last sorted ascending, or -1 before any sort; used to clear
        /// that header's isSort flag when another column is chosen.
        /// </summary>
        int SortedIndex { get; set; } = -1;
        int nDex = 0;
        /// <summary>
        /// All rows of Contents in the current sort order; each page is cut from this list.
        /// </summary>
        List<GridRow> OrderedList = new();
        /// <summary>
        /// Rows of the current page, and the only main rows BuildRenderTree draws.
        /// </summary>
        List<GridRow> DisplayList = new();
        /// <summary>
        /// Invoked by EntryClicked after the entry's own handler.
        /// </summary>
        public Action OnSelected;
        GridData _contents = null;
        GridData _subcontents = null;

        /// <summary>
        /// Contents must be set before the first render, because _contents is dereferenced at once.
        /// Each frame carries a fixed sequence number for its position here, and Blazor's diff
        /// matches frames between renders by these numbers, so they must stay unique and unchanged
        /// when branches are edited.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", _contents.Table_Class);
            // The title row is emitted only for a non-empty title.
            if (!string.IsNullOrEmpty(_contents.Title))
            {
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", _contents.Title_Row_Class);
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", _contents.Title_Cell_Class);
                __builder.AddContent(6, _contents.Title);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", _contents.Header_Row_Class);
            foreach (GridHeader h in _contents.Headers)
            {
                // Sortable headers get the clickitem class. Every non-checkbox header still gets
                // an onclick, and SortColumn ignores the click when isSortable is false.
                string headClass = h.icon_class + " " + (h.isSortable ? "clickitem" : "");
                // The header that SortColumn flagged with isSort shows an up arrow while
                // isAscending is true and a down arrow otherwise.
                if (h.isSort && isAscending)
                {
                    __builder.OpenElement(9, "div");
                    __builder.AddAttribute(10, "class", headClass);
                    __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortColumn(h.HeaderText, h.isSortable)));
                    __builder.AddAttribute(12, "style", _contents.Header_Style);
                    __builder.AddContent(13, h.HeaderText);
                    __builder.AddMarkupContent(14, " <i class=\"fas fa-sort-up\"></i>");
                    __builder.CloseElement();
                }
                else if (h.isSort)
                {
                    __builder.OpenElement(15, "div");
                    __builder.AddAttribute(16, "class", headClass);
                    __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortColumn(h.HeaderText, h.isSortable)));
                    __builder.AddAttribute(18, "style", _contents.Header_Style);
                    __builder.AddContent(19, h.HeaderText);
                    __builder.AddMarkupContent(20, " <i class=\"fas fa-sort-down\"></i>");
                    __builder.CloseElement();
                }
                else if (h.isCheckbox && h.isChecked)
                {
                    __builder.OpenElement(21, "div");
                    __builder.AddAttribute(22, "class", h.icon_class + " borderfull clickitem");
                    __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, h.onclick));
                    __builder.AddMarkupContent(24, "<img class=\"iconSize\" src=\"/images/dxodyssey_checkbox_checked.png\">");
                    __builder.CloseElement();
                }
                else if (h.isCheckbox)
                {
                    __builder.OpenElement(25, "div");
                    __builder.AddAttribute(26, "class", h.icon_class + " borderfull clickitem");
                    __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, h.onclick));
                    __builder.AddMarkupContent(28, "<img class=\"iconSize\" src=\"/images/dxodyssey_checkbox_empty.png\">");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(29, "div");
                    __builder.AddAttribute(30, "class", headClass);
                    __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortColumn(h.HeaderText, h.isSortable)));
                    __builder.AddAttribute(32, "style", _contents.Header_Style);
                    __builder.AddContent(33, h.HeaderText);
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();

            // Only the current page from DisplayList is drawn, not all of Contents.Rows.
            foreach (GridRow row in DisplayList)
            {
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", row.icon_class);
                foreach (Entry cell in row.CellValue)
                {
                    // A cell with markup is emitted raw. Otherwise its text is HTML-encoded first,
                    // so the text a<b is shown as those three characters and not read as a tag.
                    MarkupString content = cell.Markup.Value != null ? cell.Markup : new MarkupString(WebUtility.HtmlEncode(cell.text));
                    if (cell.isCheckbox)
                    {
                        // Checkbox cells pick an image by state. INVALID gets the grey image and
                        // no onclick, so it cannot be clicked, while TRUE and FALSE wire the
                        // cell's handler.
                        if (cell.isChecked == CheckState.INVALID)
                        {
                            __builder.OpenElement(36, "div");
                            __builder.AddAttribute(37, "class", cell.icon_class);
                            __builder.AddMarkupContent(38, "<img class=\"iconSize\" src=\"/images/dxodyssey_checkbox_grey.png\">");
                            __builder.CloseElement();
                        }
                        else if (cell.isChecked == CheckState.TRUE)
                        {
                            __builder.OpenElement(39, "div");
                            __builder.AddAttribute(40, "class", cell.icon_class);
                            __builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cell.onclick));
                            __builder.AddMarkupContent(42, "<img class=\"iconSize\" src=\"/images/dxodyssey_checkbox_checked.png\">");
                            __builder.CloseElement();
                        }
                        else if (cell.isChecked == CheckState.FALSE)
                        {
                            __builder.OpenElement(43, "div");
                            __builder.AddAttribute(44, "class", cell.icon_class);
                            __builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cell.onclick));
                            __builder.AddMarkupContent(46, "<img class=\"iconSize\" src=\"/images/dxodyssey_checkbox_empty.png\">");
                            __builder.CloseElement();
                        }
                    }
                    else if (cell.onclick != null)
                    {
                        __builder.OpenElement(47, "div");
                        __builder.AddAttribute(48, "class", cell.icon_class + " clickitem");
                        __builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cell.onclick));
                        __builder.AddAttribute(50, "style", _contents.Row_Style);
                        __builder.AddContent(51, content);
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(52, "div");
                        __builder.AddAttribute(53, "class", cell.icon_class);
                        __builder.AddAttribute(54, "style", _contents.Row_Style);
                        __builder.AddContent(55, content);
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();

                // The detail block follows the selected row only when that row is on the current
                // page. SubContents must then be non-null, because its Title, Headers and Rows are
                // read directly.
                if (row == SelectedRow)
                {
                    __builder.AddMarkupContent(56, "<br>\r\n        ");
                    __builder.OpenElement(57, "div");
                    __builder.AddAttribute(58, "class", SelectedRow.icon_class);
                    __builder.OpenElement(59, "div");
                    __builder.AddAttribute(60, "class", "col-12");
                    __builder.OpenElement(61, "center");
                    __builder.AddContent(62, SubContents.Title);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(63, "\r\n        ");

                    __builder.OpenElement(64, "div");
                    __builder.AddAttribute(65, "class", SelectedRow.icon_class);
                    // Sub-grid headers use the same arrow logic as the main headers. Their clicks
                    // also go to SortColumn, which searches Contents.Headers for the text.
                    foreach (GridHeader h in SubContents.Headers)
                    {
                        string headClass = h.icon_class + " " + (h.isSortable ? "clickitem" : "");
                        if (h.isSort && isAscending)
                        {
                            __builder.OpenElement(66, "div");
                            __builder.AddAttribute(67, "class", headClass);
                            __builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortColumn(h.HeaderText, h.isSortable)));
                            __builder.AddContent(69, h.HeaderText);
                            __builder.AddMarkupContent(70, " <i class=\"fas fa-sort-up\"></i>");
                            __builder.CloseElement();
                        }
                        else if (h.isSort)
                        {
                            __builder.OpenElement(71, "div");
                            __builder.AddAttribute(72, "class", headClass);
                            __builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortColumn(h.HeaderText, h.isSortable)));
                            __builder.AddContent(74, h.HeaderText);
                            __builder.AddMarkupContent(75, " <i class=\"fas fa-sort-down\"></i>");
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(76, "div");
                            __builder.AddAttribute(77, "class", headClass);
                            __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortColumn(h.HeaderText, h.isSortable)));
                            __builder.AddContent(79, h.HeaderText);
                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();

                    // Sub rows are not paged. Their text goes through AddContent as a string,
                    // which Blazor renders as text, not markup.
                    foreach (GridRow subRow in SubContents.Rows)
                    {
                        __builder.OpenElement(80, "div");
                        __builder.AddAttribute(81, "class", subRow.icon_class);
                        foreach (Entry subCell in subRow.CellValue)
                        {
                            if (subCell.onclick != null)
                            {
                                __builder.OpenElement(82, "div");
                                __builder.AddAttribute(83, "class", subCell.icon_class + " clickitem");
                                __builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, subCell.onclick));
                                __builder.AddContent(85, subCell.text);
                                __builder.CloseElement();
                            }
                            else
                            {
                                __builder.OpenElement(86, "div");
                                __builder.AddAttribute(87, "class", subCell.icon_class);
                                __builder.AddContent(88, subCell.text);
                                __builder.CloseElement();
                            }
                        }
                        __builder.CloseElement();
                    }
                    __builder.AddMarkupContent(89, "<br>");
                }
            }

            // The pager appears only when rows exceed one page. With All selected, ItemCountPage
            // is -1, so this test always passes and the selector stays visible for returning to
            // paging.
            if (_contents.Rows.Count() > ItemCountPage)
            {
                __builder.OpenElement(90, "div");
                __builder.AddAttribute(91, "class", "row");
                __builder.AddMarkupContent(92, "<div class=\"col-3\"></div>\r\n        ");
                __builder.AddMarkupContent(93, "<div class=\"col-1\">\r\n            Items per page\r\n        </div>\r\n        ");
                __builder.OpenElement(94, "div");
                __builder.AddAttribute(95, "class", "col-1");
                // Options grow with the row count: 10 and All above 10 rows, 25 added above 25
                // rows, and 50 added above 50 rows. For 30 rows the choices are 10, 25 and All.
                if (_contents.Rows.Count() > 10)
                {
                    __builder.OpenElement(96, "select");
                    __builder.AddAttribute(97, "class", "form-control");
                    __builder.AddAttribute(98, "name", "itempage");
                    __builder.AddAttribute(99, "onchange", new Action<ChangeEventArgs>(UpdatePageItems));
                    __builder.OpenElement(100, "option");
                    __builder.AddAttribute(101, "value", "10");
                    __builder.AddAttribute(102, "selected", ItemCountPage == 10);
                    __builder.AddContent(103, "10");
                    __builder.CloseElement();
                    if (_contents.Rows.Count() > 25)
                    {
                        __builder.OpenElement(104, "option");
                        __builder.AddAttribute(105, "value", "25");
                        __builder.AddAttribute(106, "selected", ItemCountPage == 25);
                        __builder.AddContent(107, "25");
                        __builder.CloseElement();
                        if (_contents.Rows.Count() > 50)
                        {
                            __builder.OpenElement(108, "option");
                            __builder.AddAttribute(109, "value", "50");
                            __builder.AddAttribute(110, "selected", ItemCountPage == 50);
                            __builder.AddContent(111, "50");
                            __builder.CloseElement();
                        }
                    }
                    __builder.OpenElement(112, "option");
                    __builder.AddAttribute(113, "value", "-1");
                    __builder.AddAttribute(114, "selected", ItemCountPage == -1);
                    __builder.AddContent(115, "All");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();

                // First and previous buttons appear only after page 1. Otherwise a col-2 spacer
                // takes their width so the page box keeps its position.
                if (PageIndex > 1)
                {
                    __builder.OpenElement(116, "div");
                    __builder.AddAttribute(117, "class", "col-1");
                    __builder.OpenElement(118, "button");
                    __builder.AddAttribute(119, "class", "form-control");
                    __builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FirstPage));
                    __builder.AddMarkupContent(121, "<i class=\"fas fa-step-backward\"></i>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(122, "div");
                    __builder.AddAttribute(123, "class", "col-1");
                    __builder.OpenElement(124, "button");
                    __builder.AddAttribute(125, "class", "form-control");
                    __builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPage));
                    __builder.AddMarkupContent(127, "<i class=\"fas fa-less-than\"></i>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    __builder.AddMarkupContent(128, "<div class=\"col-2\"></div>");
                }

                // Typed page number; UpdatePageIndex applies it on change.
                __builder.OpenElement(129, "div");
                __builder.AddAttribute(130, "class", "col-1");
                __builder.OpenElement(131, "input");
                __builder.AddAttribute(132, "class", "form-control");
                __builder.AddAttribute(133, "type", "number");
                __builder.AddAttribute(134, "value", PageIndex);
                __builder.AddAttribute(135, "onchange", new Action<ChangeEventArgs>(UpdatePageIndex));
                __builder.CloseElement();
                __builder.CloseElement();

                // Next and last buttons appear only before the final page, with the same col-2
                // spacer otherwise.
                if (PageIndex < PageTotal)
                {
                    __builder.OpenElement(136, "div");
                    __builder.AddAttribute(137, "class", "col-1");
                    __builder.OpenElement(138, "button");
                    __builder.AddAttribute(139, "class", "form-control");
                    __builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
                    __builder.AddMarkupContent(141, "<i class=\"fas fa-greater-than\"></i>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(142, "div");
                    __builder.AddAttribute(143, "class", "col-1");
                    __builder.OpenElement(144, "button");
                    __builder.AddAttribute(145, "class", "form-control");
                    __builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LastPage));
                    __builder.AddMarkupContent(147, "<i class=\"fas fa-step-forward\"></i>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    __builder.AddMarkupContent(148, "<div class=\"col-2\"></div>");
                }
                __builder.AddMarkupContent(149, "<div class=\"col-2\"></div>");
                __builder.CloseElement();
            }

            // A trailing line break is added only for grids flagged with ScrollBar.
            if (_contents.ScrollBar)
            {
                __builder.AddMarkupContent(150, "<br>");
            }
            __builder.CloseElement();
        }

        /// <summary>
        /// Runs the entry's own handler when it has one, then notifies OnSelected. OnSelected fires
        /// even for a null entry.
        /// </summary>
        private void EntryClicked(Entry? ent)
        {
            if (ent != null && ent.onclick != null) ent.onclick.Invoke();
            if (OnSelected != null) OnSelected.Invoke();
        }
        /// <summary>
        /// Refills OrderedList with the rows in their given order each time parameters are set, so
        /// any order from SortColumn is replaced. PageTotal is then found by ceiling division: 23
        /// rows at 10 per page give DivRem 2 remainder 3, which makes 3 pages.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            OrderedList.Clear();
            if (_contents.Rows.Count > 0)
            {
                OrderedList.AddRange(_contents.Rows.ToArray());
            }
            int nRemainder;
            int nQuo = Math.DivRem(_contents.Rows.Count(), ItemCountPage, out nRemainder);
            PageTotal = nQuo;
            if (nRemainder > 0) PageTotal++;
            UpdatePage();
        }
        /// <summary>
        /// Sorts OrderedList by the clicked column's cell text and returns to page 1. A second
        /// click on the column already sorted ascending sorts it descending. Any other click,
        /// including a third click on the same column, sorts ascending and moves the isSort flag
        /// from the previous column to this one.
        /// </summary>
        private void SortColumn(string headtext, bool isSortable)
        {
            if (isSortable)
            {
                OrderedList.Clear();
                if (SortText == headtext && isAscending)
                {
                    SortText = headtext;
                    // The header index is also used as the cell index in every row, so CellValue
                    // must line up with Headers. With duplicate header texts the last match is
                    // used, and a text with no match makes Last throw.
                    int index = _contents.Headers.IndexOf(_contents.Headers.Last(h => h.HeaderText == headtext));
                    _contents.Headers[index].isSort = true;
                    PageIndex = 1;
                    // Cell texts compare as strings, so numbers order as text: descending puts "9"
                    // above "10".
                    OrderedList.AddRange(_contents.Rows.OrderByDescending(x => x.CellValue[index].text).ToArray());
                    isAscending = false;
                }
                else
                {
                    SortText = headtext;
                    // Clears the flag on the column sorted before. The descending branch keeps the
                    // same column, so it leaves SortedIndex unchanged.
                    if (SortedIndex != -1) _contents.Headers[SortedIndex].isSort = false;
                    int index = _contents.Headers.IndexOf(_contents.Headers.Last(h => h.HeaderText == headtext));
                    _contents.Headers[index].isSort = true;
                    PageIndex = 1;
                    SortedIndex = index;
                    OrderedList.AddRange(_contents.Rows.OrderBy(x => x.CellValue[index].text).ToArray());
                    isAscending = true;
                }
                UpdatePage();
            }
        }
        /// <summary>
        /// Applies the page size chosen in the selector. For -1 everything becomes one page.
        /// Otherwise PageTotal is recomputed and PageIndex is pulled back if it now lies past the
        /// end: page 3 of 23 rows switched to 25 per page gives PageTotal 1 and PageIndex 1.
        /// </summary>
        private void UpdatePageItems(ChangeEventArgs e)
        {
            // The value comes from one of the option values 10, 25, 50 or -1.
            ItemCountPage = Convert.ToInt32(e.Value.ToString());

            if (ItemCountPage == -1)
            {
                // One page covers all rows; UpdatePage copies the whole OrderedList when
                // ItemCountPage is -1.
                PageIndex = PageTotal = 1;
            }
            else
            {
                int nRemainder;
                int nQuo = Math.DivRem(_contents.Rows.Count(), ItemCountPage, out nRemainder);
                PageTotal = nQuo;
                if (nRemainder > 0) PageTotal++;
                if (PageIndex > PageTotal)
                {
                    PageIndex = PageTotal;
                }
            }
            UpdatePage();
        }
        private void LastPage()
        {
            PageIndex = PageTotal;
            UpdatePage();
        }
        private void FirstPage()
        {
            PageIndex = 1;
            UpdatePage();
        }
        private void NextPage()
        {
            PageIndex++;
            // Clamped, so repeated clicks stay on the last page.
            if (PageIndex > PageTotal) PageIndex = PageTotal;
            UpdatePage();
        }
        private void PreviousPage()
        {
            PageIndex--;
            // Clamped, so repeated clicks stay on page 1.
            if (PageIndex < 1) PageIndex = 1;
            UpdatePage();
        }
        /// <summary>
        /// Non-numeric input is ignored and leaves the page unchanged. Numbers are clamped to
        /// 1..PageTotal, so 7 with 3 pages gives 3 and 0 gives 1.
        /// </summary>
        private void UpdatePageIndex(ChangeEventArgs e)
        {
            if (!int.TryParse(e.Value?.ToString(), out int nPage)) return;
            PageIndex = Math.Max(1, Math.Min(nPage, PageTotal));
            UpdatePage();
        }
        /// <summary>
        /// Cuts the current page out of OrderedList into DisplayList and requests a render. Rows
        /// with index from (PageIndex-1)*ItemCountPage up to but not including
        /// PageIndex*ItemCountPage are kept. Page 3 at 10 per page keeps indexes 20 to 29, so 23
        /// rows yield 3 rows.
        /// </summary>
        private void UpdatePage()
        {
            DisplayList.Clear();
            if (ItemCountPage == -1)
            {
                DisplayList.AddRange(OrderedList.ToArray());
            }
            else
            {
                int nStart = (PageIndex - 1) * ItemCountPage;
                int nEnd = PageIndex * ItemCountPage;
                int nCnt = 0;
                foreach (GridRow ent in OrderedList)
                {
                    // Rows before the page start are counted and skipped; the loop stops at the
                    // first row at or past the page end.
                    if (nStart > nCnt)
                    {
                        nCnt++;
                        continue;
                    }
                    if (nEnd <= nCnt) break;
                    DisplayList.Add(ent);
                    nCnt++;
                }
            }
            StateHasChanged();
        }

    }
}
