/*
 * An MvvmCross messenger message that bundles several people counts and flags into one snapshot.
 * The constructor copies each argument into a matching property, with no checks or derivation.
 */
using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    public class PeopleCountConstraintUpdateMessage : MvxMessage
    {
        #region ViewModel Properties

        public int WarningMaxPCCReachedVisibility { get; private set; }
        public bool IsPCCWarningMsgOn { get; private set; }
        public bool IsPCCLimitReached { get; private set; }
        public int AmountOfIdPeople { get; private set; }
        public bool MaxPCCReached { get; private set; }
        /// <summary>
        /// This is the only property with a public setter, so any holder of the message can change
        /// this count after it is built.
        /// </summary>
        public uint PeopleInCache { get; set; }

        #endregion

        /// <summary>
        /// The parameter order differs from the property order: peopleInCache comes before
        /// maxPCCReached.
        /// </summary>
        public PeopleCountConstraintUpdateMessage
        (
            object sender,
            int warningMaxPCCReachedVisibility,
            bool isPCCWarningMsgOn,
            bool isPCCLimitReached,
            int amountOfIdPeople,
            uint peopleInCache,
            bool maxPCCReached
        )
        : base(sender)
        {
            WarningMaxPCCReachedVisibility = warningMaxPCCReachedVisibility;
            IsPCCWarningMsgOn = isPCCWarningMsgOn;
            IsPCCLimitReached = isPCCLimitReached;
            AmountOfIdPeople = amountOfIdPeople;
            PeopleInCache = peopleInCache;
            MaxPCCReached = maxPCCReached;
        }

    }
}
