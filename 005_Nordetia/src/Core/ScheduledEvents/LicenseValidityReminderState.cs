/*
 * Records which license-expiry reminders have already been shown, one flag per reminder. The
 * reminder handler reads it from a scheduled event's JSON data, sets a flag when it shows the
 * matching reminder, and writes it back, so each reminder appears at most once across repeated
 * runs.
 */
using System.Diagnostics;

namespace Nordetia.Core.ScheduledEvents
{
    public class LicenseValidityReminderState
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool tenDayReminderShown = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool fiveDayReminderShown = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool tenDayExtendedReminderShown = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool twentyDayExpiredReminderShown = false;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool fortyDayExpiredReminderShown = false;

        /// <summary>
        /// Plain pass-throughs to the hidden fields; Json.NET serializes these public properties by
        /// default, not the private fields.
        /// </summary>
        public bool TenDayReminderShown { get => tenDayReminderShown; set => tenDayReminderShown = value; }
        public bool FiveDayReminderShown { get => fiveDayReminderShown; set => fiveDayReminderShown = value; }
        public bool TenDayExtendedReminderShown { get => tenDayExtendedReminderShown; set => tenDayExtendedReminderShown = value; }
        public bool TwentyDayExpiredReminderShown { get => twentyDayExpiredReminderShown; set => twentyDayExpiredReminderShown = value; }
        public bool FortyDayExpiredReminderShown { get => fortyDayExpiredReminderShown; set => fortyDayExpiredReminderShown = value; }
    }
}
