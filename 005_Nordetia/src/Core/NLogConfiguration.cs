/*
 * Reads the stored logging level from the settings service and applies it to every NLog rule in
 * the active configuration.
 */
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.Core
{
    public static class NLogConfiguration
    {
        public static bool UpdateLoggingLevel()
        {
            try
            {
                var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
                var settings = settingsService.GetSettings(restore: true);
                var config = LogManager.Configuration;
                // A missing level counts as ordinal 0, NLog's lowest level (Trace).
                var level = LogLevel.FromOrdinal(settings.LoggingLevel ?? 0);
                foreach (var rule in config.LoggingRules)
                {
                    // Enables every level from the chosen one up to Off, so the chosen level and
                    // everything more severe are logged.
                    rule.SetLoggingLevels(level, LogLevel.Off);
                }
                // Loggers that already exist only pick up the changed rules after this call.
                LogManager.ReconfigExistingLoggers();
                return true;
            }
            catch { return false; }
        }
    }
}
