using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace EVRALIX.Common.Logging
{
    /// <summary>
    /// The system log. Messages are String.Format of a format and args; a message given with no args is written
    /// as it is.
    /// </summary>
    public interface ISystemLogger
    {
        Boolean IsLoggingTrace { get; }
        Boolean IsLoggingVerbose { get; }
        SystemLoggerSettings Settings { get; }

        void LogFatal(String format, params Object[] args);
        void LogFatal(Exception exception);
        void LogError(String format, params Object[] args);
        void LogError(Exception exception);
        void LogWarning(String format, params Object[] args);
        void LogWarning(Exception exception);
        void LogInfo(String format, params Object[] args);
        void LogInfo(Exception exception);
        void LogVerbose(String format, params Object[] args);
        void LogVerbose(Exception exception);
        void LogTrace(String message);
        void LogTrace(String format, params Object[] args);
        void LogTrace(Exception exception);
        void LogWithSeverity(String message, Enum severity);
    }

    /// <summary>
    /// The system log, written through log4net (logger "EVRALIX.System"). When the program has not configured
    /// log4net, the log goes to SystemLog.txt in the system data folder (see SystemLoggerSettings).
    /// </summary>
    public sealed class SystemLogger : ISystemLogger
    {
        private static readonly Lazy<SystemLogger> _instance = new Lazy<SystemLogger>(() => new SystemLogger());
        private readonly ILog _log;
        private readonly SystemLoggerSettings _settings;

        private SystemLogger()
        {
            _settings = new SystemLoggerSettings();
            _settings.ConfigureIfNeeded();
            _log = LogManager.GetLogger(typeof(SystemLogger).Assembly, "EVRALIX.System");
        }

        public static ISystemLogger Instance
        {
            get { return _instance.Value; }
        }

        public SystemLoggerSettings Settings
        {
            get { return _settings; }
        }

        public Boolean IsLoggingTrace
        {
            get { return _log.Logger.IsEnabledFor(Level.Trace); }
        }

        public Boolean IsLoggingVerbose
        {
            get { return _log.Logger.IsEnabledFor(Level.Verbose); }
        }

        public void LogFatal(String format, params Object[] args) { Write(Level.Fatal, format, args, null); }
        public void LogFatal(Exception exception) { Write(Level.Fatal, null, null, exception); }
        public void LogError(String format, params Object[] args) { Write(Level.Error, format, args, null); }
        public void LogError(Exception exception) { Write(Level.Error, null, null, exception); }
        public void LogWarning(String format, params Object[] args) { Write(Level.Warn, format, args, null); }
        public void LogWarning(Exception exception) { Write(Level.Warn, null, null, exception); }
        public void LogInfo(String format, params Object[] args) { Write(Level.Info, format, args, null); }
        public void LogInfo(Exception exception) { Write(Level.Info, null, null, exception); }
        public void LogVerbose(String format, params Object[] args) { Write(Level.Verbose, format, args, null); }
        public void LogVerbose(Exception exception) { Write(Level.Verbose, null, null, exception); }
        public void LogTrace(String message) { Write(Level.Trace, message, null, null); }
        public void LogTrace(String format, params Object[] args) { Write(Level.Trace, format, args, null); }
        public void LogTrace(Exception exception) { Write(Level.Trace, null, null, exception); }

        /// <summary>
        /// Writes the message at the level named by the severity (Fatal/eCritical, Error/eError,
        /// Warning/eMinor/alarms, Info/Information, Verbose/Debug, Trace).
        /// </summary>
        public void LogWithSeverity(String message, Enum severity)
        {
            Write(LevelOf(severity), message, null, null);
        }

        private static Level LevelOf(Enum severity)
        {
            String name = severity == null ? String.Empty : severity.ToString().ToLowerInvariant();
            if (name.StartsWith("e", StringComparison.Ordinal) && name.Length > 1 && Char.IsUpper(severity.ToString()[1]))
            {
                name = name.Substring(1);
            }
            switch (name)
            {
                case "fatal":
                case "critical":
                    return Level.Fatal;
                case "error":
                    return Level.Error;
                case "warning":
                case "warn":
                case "minor":
                case "major":
                case "specificalarm":
                case "nonspecificalarm":
                    return Level.Warn;
                case "verbose":
                case "debug":
                    return Level.Verbose;
                case "trace":
                    return Level.Trace;
                default:
                    return Level.Info;
            }
        }

        private void Write(Level level, String format, Object[] args, Exception exception)
        {
            if (!_log.Logger.IsEnabledFor(level))
            {
                return;
            }
            String message;
            if (format == null)
            {
                message = exception != null ? exception.Message : String.Empty;
            }
            else if (args == null || args.Length == 0)
            {
                message = format;
            }
            else
            {
                try
                {
                    message = String.Format(CultureInfo.InvariantCulture, format, args);
                }
                catch (FormatException)
                {
                    message = format + " " + String.Join(", ", Array.ConvertAll(args, a => Convert.ToString(a, CultureInfo.InvariantCulture)));
                }
            }
            _log.Logger.Log(typeof(SystemLogger), level, message, exception);
        }
    }

    /// <summary>
    /// Where the system log goes: the log4net configuration file SystemLog.config in the system data folder when
    /// there is one, else SystemLog.txt there at level Info. A program that configures log4net itself keeps its
    /// configuration.
    /// </summary>
    public class SystemLoggerSettings
    {
        public String ConfigurationFilespec
        {
            get { return SystemUtil.GetSystemDataFilespec("SystemLog.config"); }
        }

        public String LogFilespec
        {
            get { return SystemUtil.GetSystemDataFilespec("SystemLog.txt"); }
        }

        internal void ConfigureIfNeeded()
        {
            if (LogManager.GetRepository(typeof(SystemLogger).Assembly).Configured)
            {
                return;
            }
            if (File.Exists(ConfigurationFilespec))
            {
                XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(typeof(SystemLogger).Assembly), new FileInfo(ConfigurationFilespec));
                return;
            }
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception");
            layout.ActivateOptions();
            FileAppender appender = new FileAppender
            {
                File = LogFilespec,
                AppendToFile = true,
                Layout = layout,
                LockingModel = new FileAppender.MinimalLock()
            };
            appender.ActivateOptions();
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(SystemLogger).Assembly);
            hierarchy.Root.Level = Level.Info;
            BasicConfigurator.Configure(hierarchy, appender);
        }

        /// <summary>
        /// Opens the log configuration file for editing (it is written first, from the current log file and level,
        /// when missing); log4net reads it again when it is saved.
        /// </summary>
        public void Edit()
        {
            String filespec = ConfigurationFilespec;
            if (!File.Exists(filespec))
            {
                File.WriteAllText(filespec, String.Format(CultureInfo.InvariantCulture,
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<log4net update=\"Overwrite\">\n  <appender name=\"File\" type=\"log4net.Appender.FileAppender\">\n    <file value=\"{0}\" />\n    <appendToFile value=\"true\" />\n    <lockingModel type=\"log4net.Appender.FileAppender+MinimalLock\" />\n    <layout type=\"log4net.Layout.PatternLayout\">\n      <conversionPattern value=\"%date [%thread] %-5level %message%newline%exception\" />\n    </layout>\n  </appender>\n  <root>\n    <level value=\"INFO\" />\n    <appender-ref ref=\"File\" />\n  </root>\n</log4net>\n",
                    System.Security.SecurityElement.Escape(LogFilespec)));
                XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(typeof(SystemLogger).Assembly), new FileInfo(filespec));
            }
            Process.Start(new ProcessStartInfo(filespec) { UseShellExecute = true });
        }
    }
}
