/*
 * Keeps one settings row in an in-memory cache guarded by a lock, publishes the allowed ranges for
 * settings values, and turns the CPU throttling factor into a sleep time. Normal reads load the
 * row once with First() and then hand back the cached object. Forced reloads query afresh with
 * FirstOrDefault() and leave the cache alone. Updates save to the database first and only then
 * swap in the new cache object.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class SettingsService : GenericEntityService<Settings, NordetiaDataContext>, ISettingsService
    {
        public const int CPU_FACTOR_MIN = 1;
        public const int CPU_FACTOR_MAX = 10;
        public const int FACE_RECOGNITION_FACTOR_MIN = 30;
        public const int FACE_RECOGNITION_FACTOR_MAX = 50;
        public const int FACE_THUMBNAIL_WIDTH_MIN = 50;
        public const int FACE_THUMBNAIL_WIDTH_MAX = 150;
        public const int MIN_FACE_WIDTH_MIN = 20;
        public const int MIN_FACE_WIDTH_MAX = 220;
        /// <summary>
        /// The log-level bounds come from the ordinals of every NLog level, so they follow the NLog
        /// library in use rather than fixed numbers.
        /// </summary>
        public static readonly int LOG_LEVEL_MIN = NLog.LogLevel.AllLevels.Min(p => p.Ordinal);
        public static readonly int LOG_LEVEL_MAX = NLog.LogLevel.AllLevels.Max(p => p.Ordinal);
        public const int FACE_REC_SUGGESTION_ACCURACY_TOTAL_FACES_WARNING = 100000;


        private Settings _settings;
        private object _settingsLock = new Object();

        public int GetCpuSleepTime(Settings settings)
        {
            // A higher factor gives less sleep. For example, a factor of 10 gives 0, a factor of 7
            // gives 300, and a factor of 1 gives 900.
            var sleep_time_factor = (CPU_FACTOR_MAX - settings.CpuThrottlingFactor) * 100;
            return sleep_time_factor;
        }

        public Settings GetSettings()
        {
            return GetSettings(false);
        }
        public Settings GetSettings(bool forceReload)
        {
            if (forceReload)
            {
                // A forced reload returns null when the table is empty and never changes the
                // cached copy.
                Settings settings = null;
                ExecuteInReadOnlyDbContextScope(_ =>
                {
                    settings = GetQueryable().FirstOrDefault();
                });
                return settings;
            }
            else
            {
                lock (_settingsLock)
                {
                    if (_settings == null)
                    {
                        ExecuteInReadOnlyDbContextScope(_ =>
                        {
                            // First() throws when there is no row, which leaves _settings null, so
                            // the next call tries again.
                            _settings = GetQueryable().First();
                        });
                    }
                }
                // Every caller gets the same cached instance until UpdateSettings replaces it.
                return _settings;
            }
        }

        public async Task UpdateSettings(Settings settings)
        {
            await UpdateAsync(settings, true);
            // If UpdateAsync throws, this line is never reached and the cache keeps the old
            // object.
            lock (_settingsLock)
            {
                _settings = settings;
            }
        }
    }
}
