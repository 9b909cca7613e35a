using System;

namespace AlertSync
{
    public class AlertMessage
    {
        public string Name;

        public string Source;

        public string Status;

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

        public AlertMessage(e message)
        {
            Name = message.d()[0];
            this.Source = message.d()[1];
            this.Status = message.d()[2];
            Severity = Convert.ToInt32(message.d()[3]);
            this.Detail = message.d()[4];
            if (message.d().Count > 5) Timestamp = DateTime.FromFileTime(Convert.ToInt64(message.d()[5]));
            if (message.d().Count > 6) this.Scope = message.d()[6];
        }

        internal void WriteTo(e message)
        {
            message.A(D.B);
            message.A("alert");
            message.d().Add(Name);
            message.d().Add(this.Source);
            message.d().Add(this.Status);
            message.d().Add(Severity.ToString());
            message.d().Add(this.Detail);
            message.d().Add(Timestamp.ToFileTime().ToString());
            message.d().Add(this.Scope);
        }

        public static implicit operator e(AlertMessage alert)
        {
            e message = new e();
            alert.WriteTo(message);
            return message;
        }
    }
}
