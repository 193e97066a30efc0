/*
 * An MvvmCross messenger message carrying a System.Type value, set once in the constructor and
 * read-only.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace Nordetia.Core.Messaging
{
    public class WorkspaceChangedMessage : MvxMessage
    {
        public Type WorkspaceType { get; }

        public WorkspaceChangedMessage(object sender, Type workspaceType) : base(sender)
        {
            WorkspaceType = workspaceType;
        }
    }
}
