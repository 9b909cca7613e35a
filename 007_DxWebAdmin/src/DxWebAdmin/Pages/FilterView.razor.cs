/*
 * Lists address filters in a three-column grid (name, default action, rules). Clicking a row's
 * rules cell fills SubContents with one row per rule. UpdateData rebuilds both grids from
 * App.Serv.cAddressFilters on each parameter set and each tree update event; the subscription is
 * made in OnInitialized and removed in Dispose. Clicking the name or default action cell clears
 * the sub-grid and selects the filter in the action bar. BuildRenderTree passes the same GridData
 * objects to a DxDataGrid component, so the click handlers change what it shows.
 */
using ObtaLio;
using DxWebAdmin.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DxWebAdmin.Pages
{
    [Route("/filterview")]
    public class FilterView : ComponentBase, IDisposable
    {
        [Inject]
        private NavigationManager? NavigationManager { get; set; }

        public GridData Contents = new GridData();
        public GridData SubContents = new GridData();
        /// <summary>
        /// Starts as an empty row, but UpdateData sets it to null before each rebuild. Only the
        /// rules-cell click sets it to a real row.
        /// </summary>
        public GridRow selectedRow = new GridRow();
        

        //The grid showing the filters and the rules of the selected filter
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxDataGrid>(0);
            builder.AddAttribute(1, "Contents", Contents);
            builder.AddAttribute(2, "SelectedRow", selectedRow);
            builder.AddAttribute(3, "SubContents", SubContents);
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            App.Serv.RaiseOnTreeUpdate += UpdateData;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Selects the filter type with an empty name in the action bar before any filter row
            // is clicked.
            App.ActionBar.SetTree("", DxStatus.Active, DxType.cAddressFilter);
            UpdateData();
        }

        public void UpdateData()
        {
            Contents.Title = "Source Filter";
            string icon ="col-4 borderfull";
            Contents.Headers.Clear();
            Contents.Rows.Clear();
            selectedRow = null;
            SubContents.Headers.Clear();
            SubContents.Rows.Clear();
            GridHeader nameHeader = new GridHeader();
            GridHeader DefaultHeader = new GridHeader();
            GridHeader sRules = new GridHeader();
            nameHeader.HeaderText = "Name";
            nameHeader.isSortable = true;
            nameHeader.icon_class = icon;
            DefaultHeader.HeaderText = "Default Action";
            DefaultHeader.isSortable = true;
            DefaultHeader.icon_class = icon;
            sRules.HeaderText = "Rules";
            sRules.isSortable = true;
            sRules.icon_class = icon;
            Contents.Headers.Add(nameHeader);
            Contents.Headers.Add(DefaultHeader);
            Contents.Headers.Add(sRules);
            
            foreach (DxSourceFilter sf in App.Serv.cAddressFilters.Values)
            {
                // Captures this iteration's sf. It clears the sub-grid and selection, selects the
                // filter, and re-renders so the emptied sub-grid disappears.
                Action action = () =>
                {
                    selectedRow = null;
                    SubContents.Headers.Clear();
                    SubContents.Rows.Clear();
                    App.ActionBar.SetTree(sf.Name, sf.Status, DxType.cAddressFilter);
                    
                    StateHasChanged();
                };            
                
                GridRow contentRow = new GridRow();
                Entry nameCell = new Entry();
                Entry behaviorCell = new Entry();
                Entry messageCell = new Entry();
                nameCell.text = sf.Name;
                nameCell.icon_class = icon;
                nameCell.onclick = action;
                behaviorCell.text = sf.Filter.DefaultAction.ToString();
                behaviorCell.icon_class = icon;
                behaviorCell.onclick = action;
                List<string> list = new System.Collections.Generic.List<string>();
                foreach (AddressFilterRule afr in sf.Filter.Rules)
                {
                    // Each rule becomes "address(action)" and the rules are joined with ", ". For
                    // example, rules A/x and B/y give "A(x), B(y)".
                    list.Add(afr.AddressString + "(" + afr.ActionString + ")");
                }
                messageCell.text = string.Join(", ", list.ToArray());
                messageCell.icon_class = icon;
                // Rebuilds the sub-grid from the filter's current rules on each click. The leading
                // spacer column has an empty, unsortable header.
                messageCell.onclick = () =>
                {
                    selectedRow = contentRow;
                    SubContents.Headers.Clear();
                    SubContents.Rows.Clear();
                    SubContents.Title = sf.Name + " Rules";
                    GridHeader spacerHeader = new GridHeader();
                    GridHeader IPHeader = new GridHeader();
                    GridHeader ActHeader = new GridHeader();
                    spacerHeader.HeaderText = "";
                    spacerHeader.isSortable = false;
                    spacerHeader.icon_class = "col-4";
                    IPHeader.HeaderText = "IP Address";
                    IPHeader.isSortable = true;
                    IPHeader.icon_class = icon;
                    ActHeader.HeaderText = "Action";
                    ActHeader.isSortable = true;
                    ActHeader.icon_class = icon;
                    SubContents.Headers.Add(spacerHeader);
                    SubContents.Headers.Add(IPHeader);
                    SubContents.Headers.Add(ActHeader);

                    foreach (var r in sf.Filter.Rules)
                    {
                        
                        GridRow data = new GridRow();
                        Entry spacer = new Entry();
                        Entry IP = new Entry();
                        Entry Act = new Entry();

                        spacer.text = "";
                        spacer.icon_class = "col-4";

                        IP.text = r.AddressString;
                        IP.icon_class = icon;

                        Act.text = r.ActionString;
                        Act.icon_class = icon;
                        // Runs inside the rule loop, so the action bar update and re-render repeat
                        // once per rule. A filter with no rules skips both, and the action bar
                        // keeps its previous selection.
                        App.ActionBar.SetTree(sf.Name, sf.Status, DxType.cAddressFilter);
                        StateHasChanged();
                        data.CellValue.Add(spacer);
                        data.CellValue.Add(IP);
                        data.CellValue.Add(Act);

                        SubContents.Rows.Add(data);
                    }
                };
                contentRow.CellValue.Add(nameCell);
                contentRow.CellValue.Add(behaviorCell);
                contentRow.CellValue.Add(messageCell);
                Contents.Rows.Add(contentRow);
                               
            }
            // Requests a re-render, because UpdateData also runs from the tree update event.
            StateHasChanged();
        }

        public void Dispose()
        {
            // Matches the subscription in OnInitialized, so the page is no longer rebuilt after it
            // is disposed.
            App.Serv.RaiseOnTreeUpdate -= UpdateData;
        }

    }
}
