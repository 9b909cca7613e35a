/*
 * Base for loggers that write timestamped lines to standard error, tagged with a program name and
 * optionally wrapped in ANSI color codes. Subclasses supply Release, which Dispose calls with true
 * and the finalizer with false. SetIdentity goes through the overridable Assign so that subclasses
 * can react to name changes.
 */
using System;

namespace AccessControl
{
    internal abstract class LoggerBase : IDisposable
    {
        /// <summary>
        /// Static flags are shared by all logger instances.
        /// </summary>
        public static bool LoggingEnabled = false;
        public static bool ColorEnabled = false;
        protected string ProgramName;

        protected const string ResetColor = "\u001b[0m";

        ~LoggerBase()
        {
            Release(false);
        }

        public void Dispose()
        {
            Release(true);
            // Stops the finalizer from calling Release(false) after Dispose has already run.
            GC.SuppressFinalize(this);
        }

        protected abstract void Release(bool disposing);

        protected virtual void Assign(string? name)
        {
            ProgramName = name;
        }

        public string Identity()
        {
            return ProgramName;
        }

        public void SetIdentity(string? name)
        {
            this.Assign(name);
        }

        /// <summary>
        /// Journal gets bold red and File gets yellow. Other options get empty strings, so the
        /// message is printed uncolored.
        /// </summary>
        protected static Tuple<string, string> ColorFor(LogOptions options)
        {
            switch (options)
            {
                case LogOptions.Journal:
                    return new Tuple<string, string>("\u001b[1;31m", LoggerBase.ResetColor);
                case LogOptions.File:
                    return new Tuple<string, string>("\u001b[0;33m", LoggerBase.ResetColor);
            }
            return new Tuple<string, string>("", "");
        }

        protected void Log(string? message, LogOptions options)
        {
            if (LoggerBase.ColorEnabled)
            {
                Tuple<string, string> tuple = ColorFor(options);
                Console.Error.WriteLine($"{DateTime.Now:MMM dd hh:mm:ss} {ProgramName}: {tuple.Item1}{message}{tuple.Item2}");
            }
            else
                Console.Error.WriteLine($"{DateTime.Now:MMM dd hh:mm:ss} {ProgramName}: {message}");
        }
    }
}
