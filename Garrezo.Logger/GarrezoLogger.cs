using System;
using log4net;

namespace Garrezo.Logger
{
    /// <summary>
    /// The program-wide log of the Garrezo parts, written through log4net.
    /// </summary>
    public static class GarrezoLogger
    {
        private static readonly ILog Log = LogManager.GetLogger("Garrezo");

        public static void Debug(object message) { Log.Debug(message); }
        public static void Info(object message) { Log.Info(message); }
        public static void Warning(object message) { Log.Warn(message); }
        public static void Error(object message) { Log.Error(message); }
        public static void Fatal(object message) { Log.Fatal(message); }

        public static void DebugFormat(string format, params object[] args) { Log.DebugFormat(format, args); }
        public static void InfoFormat(string format, params object[] args) { Log.InfoFormat(format, args); }
        public static void WarningFormat(string format, params object[] args) { Log.WarnFormat(format, args); }
        public static void ErrorFormat(string format, params object[] args) { Log.ErrorFormat(format, args); }
        public static void FatalFormat(string format, params object[] args) { Log.FatalFormat(format, args); }
    }
}
