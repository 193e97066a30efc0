/*
 * Kinds of scheduled job, numbered implicitly from 0.
 */
using System;

namespace Nordetia.Repository.Models
{
    public enum JobType
    {
        LibraryScan,
        JalroliaImport,
        UpdateCheck,
        /// <summary>
        /// Removing this member would shift the implicit value of every member after it.
        /// </summary>
        [Obsolete("replaced with Scheduled Events system")]
        LicenseExpiryReminder,
        SystemMaintenance,
        ScheduledEventHandling,
        UpgradeFaceTemplates,
        UpdateSavedForLaterPersonId
    }
}
