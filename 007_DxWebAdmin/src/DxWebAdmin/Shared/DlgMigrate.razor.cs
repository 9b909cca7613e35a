/*
 * Offers target virtual hosts for moving a service, instance or docker item and starts that move.
 * OnInitialized gathers the names of nodes whose OS matches SourceOS. It then keeps each virtual
 * host, other than the source, whose first active member is one of those nodes; each kept host is
 * rendered as a button. Clicking one builds a cluster-rehost message with "vhost\name" strings and
 * passes it to App.SimpYesNo for confirmation. If no host qualifies, the dialog closes at once and
 * a message is shown.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Reflection;

namespace DxWebAdmin.Shared
{
    public class DlgMigrate : ComponentBase
    {
        string title = "";
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string ServiceName { get; set; } = "";

        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string SourceVhost { get; set; } = "";
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string SourceOS { get; set; } = "";

        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public DxType SourceType { get; set; }
        

        /// <summary>
        /// Node names whose OS matches SourceOS; virtual hosts are matched against these by name
        /// only.
        /// </summary>
        public List<string> availableNodes = new List<string>();
        public List<string> availableVhosts = new List<string>();
        public string errorMsg = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(4, "div");
                body.AddAttribute(5, "class", "col-12");
                body.AddContent(6, "Available ");
                body.AddContent(7, App.verbVHost + "s");
                body.AddContent(8, ":");
                body.CloseElement();
                body.AddMarkupContent(9, "\r\n            ");
                body.OpenElement(10, "div");
                body.AddAttribute(11, "class", "whiteBackground col-12");
                foreach (var vh in availableVhosts)
                {
                    body.OpenElement(12, "button");
                    // The lambda captures the loop variable vh, which is fresh on each iteration,
                    // so each button migrates to its own host.
                    body.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Migrate(vh)));
                    body.AddContent(14, vh);
                    body.CloseElement();
                    body.AddMarkupContent(15, "\r\n                        <br>");
                }
                body.CloseElement();
            }));
            builder.AddAttribute(16, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(17, "button");
                footer.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModel));
                footer.AddContent(19, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            title = "Migrate " + ServiceName + " to new " + App.verbVHost.ToLower();
        
            // Collects every node with the same OS as the source, so the filtering below only
            // offers hosts running on a compatible OS.
            foreach (var pair2 in App.Serv.cNodes)
            {
                if (pair2.Value.OS == SourceOS)
                {
                    availableNodes.Add(pair2.Value.Name);
                }
            }
            foreach (var pair2 in App.Serv.vHosts)
            {
                var activeNodename = "";
                try
                {
                    var na = from n in pair2.Value.vHostNodes.Values
                             where n.Status == DxStatus.Active
                             select n;
                    // When no member is active, FirstOrDefault yields null and reading Name
                    // throws; the catch logs this, and activeNodename stays "", so the host is not
                    // offered.
                    activeNodename = na.FirstOrDefault().Name;
                    
                }
                catch (Exception ex2)
                {
                    App.WriteError(ex2, "No Active Member in VHOST");
                }
                if (availableNodes.Contains(activeNodename) && pair2.Value.Name != SourceVhost)
                {
                    availableVhosts.Add(pair2.Value.Name);
                }
            }
            // Runs before the first render, so an empty list closes the dialog and reports the
            // problem instead of showing an empty list.
            if (availableVhosts.Count == 0)
            {
                CloseModel();
                App.SimpMsg("No target " + App.verbVHost + " is available.", "Migrate " + App.verbVHost + " Error", "sm");
            }
        }
        

        /// <summary>
        /// Only vInstances, vDocker and vService map to an action; any other SourceType leaves
        /// action empty, and the method returns without closing the dialog.
        /// </summary>
        internal void Migrate(string TargetVhost)
        {
            string action = "";
            string type = "";
            switch (SourceType)
            {
                case DxType.vInstances: 
                    action = "cluster-rehost-instance";
                    type = "instance";
                    break;
                case DxType.vDocker:
                    action = "cluster-rehost-docker";
                    type = "docker";
                    break;
                case DxType.vService:
                    action = "cluster-rehost-service";
                    type = "service";
                    break;

            }
            if (String.IsNullOrEmpty(action))
            {
                return;
            }

            // Example: SourceVhost "VH1", ServiceName "Svc" and target "VH2" give "VH1\Svc" and
            // "VH2\Svc" as the two message parameters.
            string SourceStr = SourceVhost + "\\" + ServiceName;
            string TargetStr = TargetVhost + "\\" + ServiceName;
            var msg = new DxComMessage();
            msg.Action = action;
            msg.Params.Add(SourceStr);
            msg.Params.Add(TargetStr);
            

            // The message is not sent here; it is handed to App.SimpYesNo together with the
            // confirmation text.
            App.SimpYesNo("You are about to move the " + type + " from [" + SourceStr + "] to [" + TargetStr + "].\r\nPlease ensure storage dependencies are available on the target node prior to rehosting.\r\nDo you want to continue?", 
                "Confirm Dialog", msg, false, null);
            // This dialog closes right after the hand-off, whatever the confirmation's outcome.
            CloseModel();
        }
        internal void CloseModel()
        {
            App.RemoveComponent((GetType()));
        }

    }
}
