using System;

namespace AlertSync
{
    public class LogMessage
    {
        public string Host;

        public string Source;

        public i Level;

        public string Message;

        public string Detail;

        public LogMessage(string host, string source, i level, string message, string detail = "")
        {
            Host = host;
            this.Source = source;
            Level = level;
            this.Message = message;
            this.Detail = detail;
        }

        public LogMessage(string host, string source, i level, string format, params object[] list)
        {
            Host = host;
            this.Source = source;
            Level = level;
            this.Detail = string.Empty;
            this.Message = string.Format(format, list);
        }

        public LogMessage(string source, i level, string message)
        {
            Host = Environment.MachineName;
            this.Source = source;
            Level = level;
            this.Detail = string.Empty;
            this.Message = message;
        }

        public LogMessage(string source, i level, string format, params object[] list)
        {
            Host = Environment.MachineName;
            this.Source = source;
            Level = level;
            this.Detail = string.Empty;
            this.Message = string.Format(format, list);
        }

        public LogMessage(e message)
        {
            Host = message.d()[0];
            this.Source = message.d()[1];
            Level = (i)Convert.ToInt32(message.d()[2]);
            this.Message = message.d()[3];
            if (message.d().Count > 4 && !string.IsNullOrEmpty(message.d()[4])) this.Detail = message.d()[4];
        }

        public void WriteTo(e message)
        {
            message.A(D.B);
            message.d().Clear();
            message.A("log");
            message.d().Add(Host);
            message.d().Add(this.Source);
            message.d().Add(((int)Level).ToString());
            message.d().Add(this.Message);
            if (!string.IsNullOrEmpty(this.Detail)) message.d().Add(this.Detail);
        }

        public static implicit operator e(LogMessage log)
        {
            e message = new e();
            log.WriteTo(message);
            return message;
        }
    }
}
