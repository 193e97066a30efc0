/*
 * Serves the settings row through an in-memory cache and defines the allowed ranges for its
 * tunable values. Reads without forceReload load the first row once under syncLock and then reuse
 * it. UpdateSettings saves through a fresh scope and then swaps in the new cached object, so later
 * cached reads see the new values without another query.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Zejji.Entity;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class SettingsService : GenericEntityService<Settings, NordetiaDataContext>, ISettingsService
    {
        /// <summary>
        /// The log level range comes from NLog's own level ordinals rather than fixed numbers, so
        /// it follows the levels the library defines.
        /// </summary>
        public static readonly int LOG_LEVEL_MIN =
            NLog.LogLevel.AllLevels.Min(x => x.Ordinal);
        public static readonly int LOG_LEVEL_MAX =
            NLog.LogLevel.AllLevels.Max(x => x.Ordinal);

        public const int CPU_FACTOR_MIN = 1;
        public const int CPU_FACTOR_MAX = 10;

        public const int FACE_RECOGNITION_FACTOR_MIN = 30;
        public const int FACE_RECOGNITION_FACTOR_MAX = 50;

        public const int FACE_THUMBNAIL_WIDTH_MIN = 50;
        public const int FACE_THUMBNAIL_WIDTH_MAX = 150;

        public const int MIN_FACE_WIDTH_MIN = 20;
        public const int MIN_FACE_WIDTH_MAX = 220;

        public const int FACE_REC_SUGGESTION_ACCURACY_TOTAL_FACES_WARNING = 100000;

        /// <summary>
        /// File names of the face SDK's template and detection tools, which the face template
        /// upgrade keeps when it clears the data files.
        /// </summary>
        public const string FaceNetTemplateGenExe = "facenet_template_gen.exe";
        public const string OpenFaceTemplateGenExe = "openface_template_gen.exe";
        public const string LibfaceDetectExe = "libface_detect.exe";

        private Settings cachedSettings;
        private object syncLock = new Object();

        public SettingsService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator) : base(dbContextScopeFactory, ambientDbContextLocator, "SettingsService") { }

        /// <summary>
        /// A higher throttling factor gives a shorter sleep: factor 7 gives (10 - 7) * 100 = 300,
        /// and the maximum factor 10 gives 0.
        /// </summary>
        public int GetCpuSleepTime(Settings settings)
        {
            return (CPU_FACTOR_MAX - settings.CpuThrottlingFactor) * 100;
		}

        public Settings GetSettings()
        {
            return GetSettings(false);
        }

        /// <summary>
        /// With forceReload the cache is bypassed but not refreshed, and the result is null when no
        /// row exists. The cached path uses First, so it throws on an empty table.
        /// </summary>
        public Settings GetSettings(bool forceReload)
        {
            if (forceReload)
            {
                Settings settings = null;
                ExecuteInReadOnlyDbContextScope(db =>
                {
                    settings = GetQueryable().FirstOrDefault();
                });
                return settings;
            }

            lock (syncLock)
            {
                if (cachedSettings == null)
                {
                    ExecuteInReadOnlyDbContextScope(db =>
                    {
                        cachedSettings = GetQueryable().First();
                    });
                }

                return cachedSettings;
            }
        }

        public async Task UpdateSettings(Settings settings)
        {
            // ForceCreateNew gives the save its own scope, independent of any ambient scope the
            // caller has open. The cache is replaced only after SaveChangesAsync completes, so a
            // failed save leaves the previous cached settings in place.
            using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                var db = dbContextScope.DbContexts.Get<NordetiaDataContext>();
                db.Set<Settings>().Update(settings);
                await dbContextScope.SaveChangesAsync();
            }

            lock (syncLock)
            {
                cachedSettings = settings;
            }
        }
    }
}
