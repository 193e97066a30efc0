/*
 * Maps an application lock event id to a description whose Message comes from the localized string
 * resources. ApplicationLockEvents holds the known ids as string constants, and
 * GetApplicationLockEventDescr builds a new description on each call.
 */
using System;

namespace Nordetia.Core.Messaging
{
    public class ApplicationLockEventDescr
    {
        public String Message { get; set; }
    }

    public class ApplicationLockEvents
    {
        public const string UPGRADE_FACE_TEMPLATES = "UPGRADE_FACE_TEMPLATES";
        public const string REGENERATE_CLUSTERS_AND_SUSPECTS = "REGENERATE_CLUSTERS_AND_SUSPECTS";
        public const string UPDATE_SAVEFORLATER_PERSONID = "UPDATE_SAVEFORLATER_PERSONID";
        /// <summary>
        /// The constant's name and its string value differ; the switch and any caller go by the
        /// value.
        /// </summary>
        public const string FIX_MISMATCH_FACE_TEMPLATES = "FIX_MISMATCHED_FACE_TEMPLATES";

        public static ApplicationLockEventDescr GetApplicationLockEventDescr(string eventId)
        {
            if (eventId == null) return null;

            // Matching is exact and case-sensitive; an id outside the four constants falls through
            // to the null return.
            switch (eventId)
            {
                case UPGRADE_FACE_TEMPLATES:
                    return new ApplicationLockEventDescr {Message = Resources.Strings.LockEvent_UPGRADE_FACE_TEMPLATES_Body};

                case UPDATE_SAVEFORLATER_PERSONID:
                    return new ApplicationLockEventDescr {Message = Resources.Strings.LockEvent_UPDATE_SFL_PERSONID_Body};

                case REGENERATE_CLUSTERS_AND_SUSPECTS:
                    return new ApplicationLockEventDescr {Message = Resources.Strings.LockEvent_REGENERATE_CLUSTERS_AND_SUSPECTS_Body};

                case FIX_MISMATCH_FACE_TEMPLATES:
                    return new ApplicationLockEventDescr { Message = Resources.Strings.LockEvent_FIX_MISMATCHED_FACE_TEMPLATES_Body };

            }

            return null;
        }
    }
}
