/*
 * Holds one alert as plain fields and converts it to and from the DxComMessage parameter list that
 * AlertManager stores and relays. The parameters come in the order name, source, status, severity,
 * detail, timestamp as file time, scope.
 */
using System;

namespace AlertSync
{
    public class AlertMessage
    {
        public string Name;

        public string Source;

        public string Status;

        /// <summary>
        /// Zero means lowered; AlertManager removes or hands over the alert on zero.
        /// </summary>
        public int Severity;

        public DateTime Timestamp;

        public string Detail;

        public string Scope;

        public AlertMessage(string name, string source, string status, int severity, string detail, DateTime timestamp, string scope)
        {
            Name = name;
            this.Source = source;
            this.Status = status;
            Severity = severity;
            this.Detail = detail;
            Timestamp = timestamp;
            this.Scope = scope;
        }

        /// <summary>
        /// Scope defaults to "any".
        /// </summary>
        public AlertMessage(string name, string source, string status, int severity, string detail, DateTime timestamp)
        {
            Name = name;
            this.Source = source;
            this.Status = status;
            Severity = severity;
            this.Detail = detail;
            Timestamp = timestamp;
            this.Scope = "any";
        }

        /// <summary>
        /// Timestamp is the local time when the object is built, and scope is "any".
        /// </summary>
        public AlertMessage(string name, string source, string status, int severity, string detail)
        {
            Name = name;
            this.Source = source;
            this.Status = status;
            Severity = severity;
            this.Detail = detail;
            Timestamp = DateTime.Now;
            this.Scope = "any";
        }

        /// <summary>
        /// Needs at least five parameters. Missing timestamp and scope keep DateTime's default and
        /// null, unlike the other constructors, which set scope to "any".
        /// </summary>
        public AlertMessage(DxComMessage message)
        {
            Name = message.Params[0];
            this.Source = message.Params[1];
            this.Status = message.Params[2];
            Severity = Convert.ToInt32(message.Params[3]);
            this.Detail = message.Params[4];
            if (message.Params.Count > 5) Timestamp = DateTime.FromFileTime(Convert.ToInt64(message.Params[5]));
            if (message.Params.Count > 6) this.Scope = message.Params[6];
        }

        /// <summary>
        /// Appends all seven parameters to whatever the list already holds; the implicit conversion
        /// passes a newly created message.
        /// </summary>
        internal void WriteTo(DxComMessage message)
        {
            message.Type = DxComMessageType.Status;
            message.Action = "alert";
            message.Params.Add(Name);
            message.Params.Add(this.Source);
            message.Params.Add(this.Status);
            message.Params.Add(Severity.ToString());
            message.Params.Add(this.Detail);
            message.Params.Add(Timestamp.ToFileTime().ToString());
            message.Params.Add(this.Scope);
        }

        public static implicit operator DxComMessage(AlertMessage alert)
        {
            DxComMessage message = new DxComMessage();
            alert.WriteTo(message);
            return message;
        }
    }
}
