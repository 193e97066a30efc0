using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    /// <summary>
    /// Published when a Google Takeout import workflow finishes successfully.
    /// </summary>
    public class GoogleTakeoutImportCompletedMessage : MvxMessage
    {
        /// <summary>
        /// Carries no payload; subscribers only need to know that the import finished.
        /// </summary>
        public GoogleTakeoutImportCompletedMessage( object sender) : base(sender)
        {
        }
    }
}
