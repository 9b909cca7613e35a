using System;
using System.Runtime.InteropServices;
using AccessControl;

namespace Logging
{
    internal class SyslogLogger : LoggerBase
    {
        /// <summary>
        /// Severities occupy the low 3 bits of a syslog priority.
        /// </summary>
        public const int LOG_EMERG = 0;    /* system is unusable */
        public const int LOG_ALERT = 1;    /* action must be taken immediately */
        public const int LOG_CRIT = 2;    /* critical conditions */
        public const int LOG_ERR = 3;    /* error conditions */
        public const int LOG_WARNING = 4;    /* warning conditions */
        public const int LOG_NOTICE = 5;    /* normal but significant condition */
        public const int LOG_INFO = 6;    /* informational */
        public const int LOG_DEBUG = 7;    /* debug-level messages */

        /// <summary>
        /// Facilities are shifted past the 3 severity bits. For example, LOG_AUTH | LOG_ERR = 32 +
        /// 3 = 35, and LOG_LOCAL0 = 16 &lt;&lt; 3 = 128.
        /// </summary>
        public const int LOG_KERN = (0 << 3);    /* kernel messages */
        public const int LOG_USER = (1 << 3);    /* random user-level messages */
        public const int LOG_MAIL = (2 << 3);    /* mail system */
        public const int LOG_DAEMON = (3 << 3);    /* system daemons */
        public const int LOG_AUTH = (4 << 3);    /* security/authorization messages */
        public const int LOG_SYSLOG = (5 << 3);    /* messages generated internally by syslogd */
        public const int LOG_LPR = (6 << 3);    /* line printer subsystem */
        public const int LOG_NEWS = (7 << 3);    /* netnews subsystem */
        public const int LOG_UUCP = (8 << 3);    /* UUCP subsystem */
        public const int LOG_CRON = (9 << 3);    /* clock (cron/at) daemon */
        public const int LOG_AUTHPRIV = (10 << 3);    /* security/authorization (private) */
        public const int LOG_FTP = (11 << 3);    /* ftp daemon */

        public const int LOG_LOCAL0 = (16 << 3);    /* reserved for local use */
        public const int LOG_LOCAL1 = (17 << 3);    /* reserved for local use */
        public const int LOG_LOCAL2 = (18 << 3);    /* reserved for local use */
        public const int LOG_LOCAL3 = (19 << 3);    /* reserved for local use */
        public const int LOG_LOCAL4 = (20 << 3);    /* reserved for local use */
        public const int LOG_LOCAL5 = (21 << 3);    /* reserved for local use */
        public const int LOG_LOCAL6 = (22 << 3);    /* reserved for local use */
        public const int LOG_LOCAL7 = (23 << 3);    /* reserved for local use */

        [DllImport("libc.so.6")]
        static extern void openlog(IntPtr ident, int option, int facility);
        [DllImport("libc.so.6")]
        static extern void syslog(int priority, string format, string message);

        private static nint identHandle = 0;

        protected override void Assign(string? name)
        {
            base.Assign(name);
            this.Identity();
        }

        /// <summary>
        /// This logger has no resources to release.
        /// </summary>
        protected override void Release(bool disposing)
        {
        }

        public SyslogLogger()
        {
            // Sets the static flag, so creating one SyslogLogger turns on color for all loggers.
            LoggerBase.ColorEnabled = true;
        }

        public void WriteAt(string? message, LogOptions options, int I)
        {
            // Passing the message as the argument to "%s" keeps any '%' in it from being read as a
            // format directive. The LogOptions value is used directly as the syslog priority.
            syslog((int)options, "%s", message);
            // The stderr echo is optional. The syslog write always happens.
            if (LoggerBase.LoggingEnabled)
                base.Log(message, options);
        }

        /// <summary>
        /// This hides the base method rather than overriding it, so a call through a LoggerBase
        /// reference skips syslog and only writes to stderr.
        /// </summary>
        public new void Log(string? message, LogOptions options)
        {
            this.WriteAt(message, options, 0);
        }
    }
}
