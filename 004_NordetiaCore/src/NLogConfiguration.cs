/*
 * Applies the logging level saved in the user's settings to every rule in NLog's active
 * configuration and reports through its result whether that worked.
 */
using MvvmCross;
using NLog;
using NLog.Targets;
using System;
using System.Collections.Generic;
using Nordetia.Core.Services.Api;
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

                var settings = settingsService.GetSettings(true);

                var configuration = LogManager.Configuration;

                // A null saved level becomes ordinal 0, which NLog maps to Trace.
                var logLevel = LogLevel.FromOrdinal(settings.LoggingLevel.GetValueOrDefault());

                foreach (var logTarget in configuration.LoggingRules)
                {
                    // Enables every level from the chosen one up to Fatal on each rule.
                    logTarget.SetLoggingLevels(logLevel, LogLevel.Off);
                }

                // Without this, loggers that already exist keep their old levels.
                LogManager.ReconfigExistingLoggers();

                return true;
            }
            catch(Exception)
            {
                // Any failure, such as an unresolved service, returns false instead of throwing.
                return false;
            }
        }
    }
}
