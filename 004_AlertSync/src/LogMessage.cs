/*
 * Holds one log entry and converts it to and from a status message with action "log". Its
 * parameters are host, source, level as an integer, message and an optional detail.
 */
using System;

namespace AlertSync
{
    public class LogMessage
    {
        public string Host;

        public string Source;

        public DxComLogSeverity Level;

        public string Message;

        public string Detail;

        /// <summary>
        /// Detail defaults to an empty string, which WriteTo leaves out.
        /// </summary>
        public LogMessage(string host, string source, DxComLogSeverity level, string message, string detail = "")
        {
            Host = host;
            this.Source = source;
            Level = level;
            this.Message = message;
            this.Detail = detail;
        }

        /// <summary>
        /// string.Format throws FormatException when the format refers to more arguments than list
        /// holds.
        /// </summary>
        public LogMessage(string host, string source, DxComLogSeverity level, string format, params object[] list)
        {
            Host = host;
            this.Source = source;
            Level = level;
            this.Detail = string.Empty;
            this.Message = string.Format(format, list);
        }

        /// <summary>
        /// Host is the local machine name.
        /// </summary>
        public LogMessage(string source, DxComLogSeverity level, string message)
        {
            Host = Environment.MachineName;
            this.Source = source;
            Level = level;
            this.Detail = string.Empty;
            this.Message = message;
        }

        public LogMessage(string source, DxComLogSeverity level, string format, params object[] list)
        {
            Host = Environment.MachineName;
            this.Source = source;
            Level = level;
            this.Detail = string.Empty;
            this.Message = string.Format(format, list);
        }

        /// <summary>
        /// Detail is read only when a fifth parameter exists and is non-empty, otherwise it stays
        /// null. Level is cast from the integer without a range check.
        /// </summary>
        public LogMessage(DxComMessage message)
        {
            Host = message.Params[0];
            this.Source = message.Params[1];
            Level = (DxComLogSeverity)Convert.ToInt32(message.Params[2]);
            this.Message = message.Params[3];
            if (message.Params.Count > 4 && !string.IsNullOrEmpty(message.Params[4])) this.Detail = message.Params[4];
        }

        /// <summary>
        /// Clears earlier parameters first and writes the detail only when non-empty, so the
        /// message has four or five parameters.
        /// </summary>
        public void WriteTo(DxComMessage message)
        {
            message.Type = DxComMessageType.Status;
            message.Params.Clear();
            message.Action = "log";
            message.Params.Add(Host);
            message.Params.Add(this.Source);
            message.Params.Add(((int)Level).ToString());
            message.Params.Add(this.Message);
            if (!string.IsNullOrEmpty(this.Detail)) message.Params.Add(this.Detail);
        }

        public static implicit operator DxComMessage(LogMessage log)
        {
            DxComMessage message = new DxComMessage();
            log.WriteTo(message);
            return message;
        }
    }
}
