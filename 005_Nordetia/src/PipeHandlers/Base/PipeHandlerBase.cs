/*
 * Base class for handlers that answer messages arriving over the pipe. A handler matches a message
 * only when the message's Payload equals its CommandName, and HandleMessage turns the message into
 * a reply. Subclasses share a database scope factory that is resolved once and then reused.
 */
using System.Runtime.CompilerServices;
using Zejji.Entity;
using MvvmCross;
using Nordetia.Windows.Ipc;

namespace PipeHandlers.Base
{
	internal abstract class PipeHandlerBase
	{
		private IDbContextScopeFactory scopeFactory;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool IsMatch(PipeMessage pipeMessage)
		{
			if (pipeMessage == null)
			{
				return false;
			}
			if (pipeMessage.Payload != CommandName)
			{
				return false;
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected IDbContextScopeFactory GetScopeFactory()
		{
			// Resolved from the MvvmCross container on first use, then kept in the field for later
			// calls on this instance.
			if (scopeFactory == null)
			{
				scopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
			}
			return scopeFactory;
		}

		public abstract string CommandName { get; }

		public abstract PipeMessage HandleMessage(PipeMessage pipeMessage);
	}
}
