/*
 * Every public method passes its entry to Write. Write drops entries below the level, builds one
 * line from the timestamp, level, category and message, adds the exception's text on the following
 * lines, and sends the result to Trace. It then appends the same text to the day's file under a
 * lock. Both settings are looked up here on every entry and are not cached. A failure to write the
 * file only goes to Trace and never reaches the caller.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DRAROLIO.Core.Logging
{
    /// <summary>
    /// Writes each entry to System.Diagnostics.Trace and appends it to a daily text file in the
    /// folder of setting Logging.Path (default: a Logs folder beside the assembly), from the level
    /// of setting Logging.Level up (Debug, Info, Warning, Error). The trailing force flag writes
    /// the entry whatever the level.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode is thread-safe, so concurrent first calls all get the
        /// same instance.
        /// </summary>
        private static readonly Lazy<Logger> instance = new Lazy<Logger>(() => new Logger());
        /// <summary>
        /// Static, so every writer in the process shares this lock around the append, and
        /// concurrent entries cannot interleave in the file.
        /// </summary>
        private static readonly object fileLock = new object();

        public static Logger Instance
        {
            get { return instance.Value; }
        }

        private Logger()
        {
        }

        public void Debug(string message, string category, bool force = false)
        {
            Write(LogType.Debug, category, message, null, force);
        }

        public void Info(string message, string category, bool force = false)
        {
            Write(LogType.Info, category, message, null, force);
        }

        public void Warn(string message, string category, bool force = false)
        {
            Write(LogType.Warning, category, message, null, force);
        }

        public void Error(string message, string category, bool force = false)
        {
            Write(LogType.Error, category, message, null, force);
        }

        /// <summary>
        /// With an explicit force argument, Error(ex, category, true) binds here, and the
        /// exception's own message is logged.
        /// </summary>
        public void Error(Exception exception, string category, bool force)
        {
            Write(LogType.Error, category, exception?.Message, exception, force);
        }

        /// <summary>
        /// A given message replaces the exception's message. With a null exception and no message,
        /// the entry's message is empty.
        /// </summary>
        public void Error(Exception exception, string category, string message = null, bool force = false)
        {
            Write(LogType.Error, category, message ?? exception?.Message, exception, force);
        }

        private void Write(LogType type, string category, string message, Exception exception, bool force)
        {
            // With Logging.Level set to Info (rank 1), a Debug entry (rank 0) is dropped unless
            // force is true. Warning and Error entries pass.
            if (!force && Rank(type) < Rank(MinimumLevel()))
            {
                return;
            }

            var entry = new StringBuilder();
            // The enum name is written, so the level always appears as Warning, even when the
            // setting spells it "Warn".
            entry.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(type).Append("] ")
                .Append(category).Append(": ").Append(message);
            if (exception != null)
            {
                entry.AppendLine().Append(exception);
            }

            var text = entry.ToString();
            Trace.WriteLine(text);
            try
            {
                var folder = Setting("Logging.Path");
                if (StringHelpers.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "Logs");
                }
                Directory.CreateDirectory(folder);
                lock (fileLock)
                {
                    // The file name takes the local date at the moment of writing, so entries made
                    // after midnight go to the next day's file.
                    File.AppendAllText(Path.Combine(folder, "log-" + DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                        text + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Logger could not write its file: " + ex.Message);
            }
        }

        private static LogType MinimumLevel()
        {
            LogType level;
            var value = Setting("Logging.Level");
            if (value == "Warn") return LogType.Warning;
            // Parsing ignores case. "Warn" is checked above because the enum member is named
            // Warning. A missing or unknown value falls back to Debug, which lets every entry
            // through.
            return Enum.TryParse(value, true, out level) ? level : LogType.Debug;
        }

        private static int Rank(LogType type)
        {
            switch (type)
            {
                case LogType.Debug: return 0;
                case LogType.Info: return 1;
                case LogType.Warning: return 2;
                // Error and any other value rank highest, so they pass every level.
                default: return 3;
            }
        }

        /// <summary>
        /// Reads a setting the way Config does, without Config's own logging of a missing key.
        /// </summary>
        private static string Setting(string key)
        {
            // Falls back to appSettings when Config has no configuration or an empty value for the
            // key.
            var value = Config.Configuration?[key];
            return StringHelpers.IsNullOrEmpty(value) ? ConfigurationManager.AppSettings[key] : value;
        }
    }
}
