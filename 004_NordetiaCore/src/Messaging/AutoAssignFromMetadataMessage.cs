using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Messaging
{
    /// <summary>
    /// Broadcast to request that faces in loaded images be auto-assigned from their metadata.
    /// </summary>
    public class AutoAssignFromMetadataMessage : MvxMessage
    {
        /// <summary>
        /// The message carries no data beyond the sender.
        /// </summary>
        public AutoAssignFromMetadataMessage(object sender) : base(sender)
        {
        }
    }
}
