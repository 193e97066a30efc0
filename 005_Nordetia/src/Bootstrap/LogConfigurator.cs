/*
 * Builds NLog configurations that send events from Trace up to Fatal to a console target, a
 * rolling file target, or both. Each public method builds a fresh configuration and assigns it to
 * LogManager.Configuration, replacing the one set before, so the last call wins. Target names, the
 * layout, the parts of the file name and the logger-name pattern of every rule come from the
 * string table.
 */
using NLog;
using NLog.Config;

namespace Bootstrap {
    using Nordetia.Windows.Tray.Services;

    internal static class LogConfigurator {
        /// <summary>
        /// Despite its name, this holds the lowest level, so each rule passes every level from
        /// Trace to Fatal.
        /// </summary>
        private static readonly NLog.LogLevel Silent = LogLevel.Trace;

        public static void ConfigureConsoleLogging() {
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();
            NLog.Targets.Target consoleTarget = TracerTarget();
            config.AddRule(Silent, NLog.LogLevel.Fatal, consoleTarget, StringTable.StringTable.GetResourceString(47556));
            NLog.LogManager.Configuration = config;
        }

        public static void ConfigureFileLogging() {
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();
            NLog.Targets.Target fileLoggingTarget = FileTarget();
            config.AddRule(Silent, NLog.LogLevel.Fatal, fileLoggingTarget, StringTable.StringTable.GetResourceString(47556));
            NLog.LogManager.Configuration = config;
        }

        public static void ConfigureAllLogging() {
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();
            // Both rules use the same logger-name pattern, so an event that matches is written to
            // both targets.
            config.AddRule(Silent, NLog.LogLevel.Fatal, TracerTarget(), StringTable.StringTable.GetResourceString(47556));
            config.AddRule(Silent, NLog.LogLevel.Fatal, FileTarget(), StringTable.StringTable.GetResourceString(47556));
            NLog.LogManager.Configuration = config;
        }

        private static NLog.Targets.Target TracerTarget() {
            // Each call creates a new target instance, so no target object is shared between
            // configurations.
            var consoleTarget = new NLog.Targets.ConsoleTarget(StringTable.StringTable.GetResourceString(87676)) {
                Layout = StringTable.StringTable.GetResourceString(87700)
            };
            return consoleTarget;
        }

        private static NLog.Targets.Target FileTarget() {
            // The file name joins a string-table prefix, the platform's unique application name
            // and a string-table suffix. The file is archived once it grows above 4,096,000 bytes,
            // and at most 10 archives are kept.
            var fileLoggingTarget = new NLog.Targets.FileTarget(StringTable.StringTable.GetResourceString(88168)) {
                FileName = StringTable.StringTable.GetResourceString(88180) + PlatformServices.UniqueApplicationName + StringTable.StringTable.GetResourceString(88274), Layout = StringTable.StringTable.GetResourceString(87700), ArchiveAboveSize = 4096000, MaxArchiveFiles = 10
            };
            return fileLoggingTarget;
        }
    }
}
