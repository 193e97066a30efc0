/*
 * Defines payloads sent through the MvvmCross messenger, plus a lookup from lock-event ids to
 * display text. ApplicationLockUIMessage carries a string event id, and
 * GetApplicationLockEventDescr maps each of the four ids in ApplicationLockEvents to a descriptor
 * whose Message is a localized resource string. The other messages carry a library folder change,
 * a people-count state snapshot, or a new user's email to subscribers.
 */
using App.Resources2;
using MvvmCross.Plugin.Messenger;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Messaging
{
    /// <summary>
    /// Holds the localized text for one lock event, as built by GetApplicationLockEventDescr.
    /// </summary>
    public class ApplicationLockEventDescr
    {
        public string Message { get; set; }
    }

    public class ApplicationLockEvents
    {
        public const string UPGRADE_FACE_TEMPLATES = "UPGRADE_FACE_TEMPLATES";
        public const string REGENERATE_CLUSTERS_AND_SUSPECTS = "REGENERATE_CLUSTERS_AND_SUSPECTS";
        public const string UPDATE_SAVEFORLATER_PERSONID = "UPDATE_SAVEFORLATER_PERSONID";
        /// <summary>
        /// This value is spelled MISMATCHED while the constant name says MISMATCH, so callers must
        /// pass the constant itself rather than a string built from the name.
        /// </summary>
        public const string FIX_MISMATCH_FACE_TEMPLATES = "FIX_MISMATCHED_FACE_TEMPLATES";

        public static ApplicationLockEventDescr GetApplicationLockEventDescr(string eventId)
        {
            // A null id yields null, the same result unknown ids get from the default branch.
            if (eventId == null)
                return null;
            // Matching is exact and case-sensitive against the constant values, and each call
            // creates a new descriptor.
            switch (eventId)
            {
                case UPGRADE_FACE_TEMPLATES:
                    return new ApplicationLockEventDescr()
                    {
                        Message = StringResources.LockEvent_UPGRADE_FACE_TEMPLATES_Body
                    };
                case UPDATE_SAVEFORLATER_PERSONID:
                    return new ApplicationLockEventDescr()
                    {
                        Message = StringResources.LockEvent_UPDATE_SFL_PERSONID_Body
                    };
                case REGENERATE_CLUSTERS_AND_SUSPECTS:
                    return new ApplicationLockEventDescr()
                    {
                        Message = StringResources.LockEvent_REGENERATE_CLUSTERS_AND_SUSPECTS_Body
                    };
                case FIX_MISMATCH_FACE_TEMPLATES:
                    return new ApplicationLockEventDescr()
                    {
                        Message = StringResources.LockEvent_FIX_MISMATCHED_FACE_TEMPLATES_Body
                    };
                // Unrecognized ids give no descriptor, so callers have to handle null.
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// ShouldLockUi says whether subscribers should lock (true) or release (false) the UI, and
    /// EventId can be passed to GetApplicationLockEventDescr to get the text to show.
    /// </summary>
    public class ApplicationLockUIMessage : MvxMessage
    {
        public bool ShouldLockUi { get; private set; }
        public string EventId { get; private set; }

        public ApplicationLockUIMessage(object sender, bool shouldLockUi, string eventId) : base(sender)
        {
            ShouldLockUi = shouldLockUi;
            EventId = eventId;
        }
    }


    /// <summary>
    /// Reports a library folder together with the kind of change made to it.
    /// </summary>
    public class LibraryFolderChangeMessage : MvxMessage
    {
        public LibraryFolder LibraryFolder { get; private set; }
        public LibraryFolderChangeType ChangeType { get; private set; }

        public LibraryFolderChangeMessage(object sender, LibraryFolder libraryFolder, LibraryFolderChangeType changeType) : base(sender)
        {
            LibraryFolder = libraryFolder;
            ChangeType = changeType;
        }
    }

    /// <summary>
    /// Snapshot of people-count state. Every value is fixed by the constructor except
    /// PeopleInCache, whose public setter allows it to be changed after the message is created.
    /// </summary>
    public class PeopleCountConstraintUpdateMessage : MvxMessage
    {
        public int WarningMaxPCCReachedVisibility { get; private set; }
        public bool IsPCCWarningMsgOn { get; private set; }
        public bool IsPCCLimitReached { get; private set; }
        public int AmountOfIdPeople { get; private set; }
        public uint PeopleInCache { get; set; }
        public bool MaxPCCReached { get; private set; }

        public PeopleCountConstraintUpdateMessage(object sender,
            int warningMaxPCCReachedVisibility, bool isPCCWarningMsgOn, bool isPCCLimitReached, int amountOfIdPeople, uint peopleInCache, bool maxPCCReached) : base(sender)
        {
            WarningMaxPCCReachedVisibility = warningMaxPCCReachedVisibility;
            IsPCCWarningMsgOn = isPCCWarningMsgOn;
            IsPCCLimitReached = isPCCLimitReached;
            AmountOfIdPeople = amountOfIdPeople;
            PeopleInCache = peopleInCache;
            MaxPCCReached = maxPCCReached;
        }
    }

    /// <summary>
    /// Carries a new user's email address to subscribers.
    /// </summary>
    public class NewUserEmailMessage : MvxMessage
    { 
        public string NewUserEmail { get; private set; }

        public NewUserEmailMessage(object sender, string newUserEmail) : base(
            sender)
        {
            NewUserEmail = newUserEmail;
        }
    }
}
