/*
 * Keeps an in-memory list of notification entries, ordered by creation time, and tells a
 * subscriber through the StateHasChanged handler whenever the list changes. Add, update, remove
 * and dismiss each re-notify, and only add, update and remove re-sort. After the first render, a
 * five-second timer also re-notifies while any entry exists, so that relative ages such as "2
 * minutes ago" stay current. Unseen entries are turned into menu items whose click marks them
 * seen, re-sorts and shows the message. Dispose releases the timer.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DxWebAdmin.Shared
{
    public partial class NotificationList : System.IDisposable
    {
        public enum Severity {
            LowPriority = 0,
            Success = 1,
            Info = 2,
            Warning = 3,
            Error = 4,
        }
        
        public class NotificationEntry {
            public Severity severity;
            public string icon_class;
            public string title;
            public string text;
            public MarkupString markup;
            /// <summary>
            /// Run by EntryClicked when set. A null activate makes the click do nothing.
            /// </summary>
            public System.Action activate;
            public System.Action dismiss;
            public DateTime created;
            public bool seen;
            public bool dismissible;
            public ObtaLio.DxComAlertInfo alert;
        }
        List<NotificationEntry> notifications = new List<NotificationEntry>();
        void EntryClicked(NotificationEntry ent)
        {
            if (ent.activate != null) {
                ent.activate();
            }
        }
        void EntryDismiss(NotificationEntry ent)
        {
            // Removes without re-sorting, because taking one item out leaves the others in order.
            notifications.Remove(ent);
            StateHasChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Relies on the enum's numeric order, so Error (4) outranks Warning (3). An empty list
        /// yields LowPriority.
        /// </summary>
        Severity HighestSeverity()
        {
            var after = Severity.LowPriority;
            foreach (var n in notifications) {
                if (n.severity > after) {
                    after = n.severity;
                }
            }
            return after;
        }
        string Elapsed(NotificationEntry ent, DateTime now)
        {
            // A now earlier than created gives a negative span, which reaches "just now".
            var span = now - ent.created;
            if (span.TotalDays >= 1) {
                // Math.Round uses banker's rounding: 1.4 days gives "1 day ago", 1.6 gives "2 days
                // ago" and 2.5 gives 2. Each branch can round up to the next unit's size, for
                // example 59.6 minutes shows as "60 minutes ago".
                int n = (int)Math.Round(span.TotalDays);
                if (n > 1) {
                    return string.Format("{0} days ago", n);
                }
                return "1 day ago";
            }
            else if (span.TotalHours >= 1) {
                int n = (int)Math.Round(span.TotalHours);
                if (n > 1) {
                    return string.Format("{0} hours ago", n);
                }
                return "1 hour ago";
            }
            else if (span.TotalMinutes >= 1) {
                int n = (int)Math.Round(span.TotalMinutes);
                if (n > 1) {
                    return string.Format("{0} minutes ago", n);
                }
                return "1 minute ago";
            }
            else if (span.Seconds > 5) {
                return "seconds ago";
            }
            return "just now";
        }
        /// <summary>
        /// Maps severity to a colour suffix, with Error shown as "danger".
        /// </summary>
        static string NotificationClass(Severity sev)
        {
            switch (sev) {
                case Severity.LowPriority:
                    return "secondary";
                case Severity.Success:
                    return "success";
                case Severity.Info:
                    return "info";
                case Severity.Warning:
                    return "warning";
                case Severity.Error:
                    return "danger";
                default:
                    return "body";
            }
        }
        static string NotificationIcon(Severity sev)
        {
            switch (sev) {
                case Severity.LowPriority:
                    return "fas fa-info-circle";
                case Severity.Success:
                    return "fas fa-check-circle";
                case Severity.Info:
                    return "fas fa-info-circle";
                case Severity.Warning:
                    return "fas fa-exclamation-triangle";
                case Severity.Error:
                    return "fas fa-exclamation-triangle";
                default:
                    return "body";
            }
        }
        public void AddNotification(NotificationEntry ent)
        {
            // An unset DateTime equals MinValue, so an entry that arrives without a creation time
            // is stamped with the local time. A caller's preset time is kept and decides its sort
            // position.
            if (ent.created == DateTime.MinValue) {
                ent.created = DateTime.Now;
            }
            notifications.Add(ent);
            // List.Sort is not stable, so entries with equal created times may swap places on any
            // re-sort.
            notifications.Sort((NotificationEntry a, NotificationEntry b) => { return a.created.CompareTo(b.created); });
            StateHasChanged?.Invoke(this, EventArgs.Empty);
        }
        public EventHandler StateHasChanged { get; set; }
        public void UpdateNotification(NotificationEntry ent)
        {
            // Callers change an entry's fields in place, for example setting seen, and then call
            // this method so the order and the display are refreshed.
            notifications.Sort((NotificationEntry a, NotificationEntry b) => { return a.created.CompareTo(b.created); });
            StateHasChanged?.Invoke(this, EventArgs.Empty);
        }
        public void RemoveNotification(NotificationEntry ent)
        {
            // Re-sorts and notifies only when the entry was actually in the list. An unknown entry
            // is a no-op.
            if (notifications.Remove(ent)) {
                notifications.Sort((NotificationEntry a, NotificationEntry b) => { return a.created.CompareTo(b.created); });
                StateHasChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        System.Timers.Timer refresh_timer;
        
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                // Created only on the first render, so one timer exists per component instance.
                refresh_timer = new System.Timers.Timer();
                // With no SynchronizingObject set, System.Timers.Timer raises Elapsed on a
                // thread-pool thread, not the render thread.
                refresh_timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs args) => {
                    if (notifications.Count > 0) {
                        StateHasChanged?.Invoke(this, EventArgs.Empty);
                    }
                };
                refresh_timer.Interval = 5000;
                refresh_timer.Start();
            }
        }
        public int CountAll()
        {
            return notifications.Count();
        }
        public int CountNew()
        {
            int n = 0;
            // Counts entries whose seen flag is false, independently of severity.
            n = notifications.FindAll((NotificationEntry n) => { return (!n.seen); }).Count();
            return n;
        }
        public List<CurtainMenu.Entry> GetNew()
        {
            var l = new List<CurtainMenu.Entry>();
            foreach (var n in notifications.FindAll((NotificationEntry n) => { return (!n.seen); })) {
                var e = new CurtainMenu.Entry();
                e.text = n.text;
                // When alert is null, icon_class is not assigned here.
                if (n.alert != null) {
                    switch (n.alert.severity) {
                        case ObtaLio.AlertSeverity.INFO:
                        case ObtaLio.AlertSeverity.SUCCESS:
                            e.icon_class = "";
                            break;
                        case ObtaLio.AlertSeverity.WARNING:
                        case ObtaLio.AlertSeverity.HIGH_PRIORITY:
                            e.icon_class = "dx-alert-yellow";
                            break;
                        case ObtaLio.AlertSeverity.ERROR:
                            e.icon_class = "dx-alert-red";
                            break;
                        case ObtaLio.AlertSeverity.LOW_PRIORITY_FOR_ADMIN_ONLY:
                            e.icon_class = "";
                            break;
                        default:
                            e.icon_class = "";
                            break;
                    }
                }
                // The foreach variable is fresh on each iteration, so each item's click acts on
                // its own entry.
                e.onclick = () => { n.seen = true; UpdateNotification(n); App.SimpMsg(n.text, n.title, "sm"); };
                l.Add(e);
            }
            return l;
        }
        public void Dispose()
        {
            // The null check and reset let Dispose run more than once, or before the first render
            // created the timer.
            if (refresh_timer != null) {
                refresh_timer.Dispose();
                refresh_timer = null;
            }
        }
    }
}
