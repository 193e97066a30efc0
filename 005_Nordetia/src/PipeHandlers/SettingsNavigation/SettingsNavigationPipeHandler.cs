/*
 * Opens the settings workspace and activates the main window in response to a pipe message. The
 * payload is checked only for not containing '|', and its content is otherwise unused. The
 * navigation is posted to the WPF dispatcher, and the reply is returned without waiting for it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using MvvmCross;
using NLog;
using PipeHandlers.Base;
using Nordetia.ViewModels;
using Nordetia.Windows.Ipc;
using Nordetia.Windows.Tray;

namespace PipeHandlers.SettingsNavigation
{
	internal class SettingsNavigationPipeHandler : PipeHandlerBase
	{
		public override string CommandName
		{
			get
			{
				return StringTable.StringTable.GetResourceString(632);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override PipeMessage HandleMessage(PipeMessage pipeMessage)
		{
			SettingsNavigationState state = new SettingsNavigationState();
			SettingsNavigationPipeHandler.Logger.Debug(StringTable.StringTable.GetResourceString(86186), pipeMessage.ToString());
			string[] parts = pipeMessage.Payload.Split(new char[] { '|' });
			// Any payload without '|' passes, including an empty one, because splitting an empty
			// string gives one part.
			if (parts == null || parts.Length != 1)
			{
				return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86406));
			}
			state.navigationService = Mvx.IoCProvider.Resolve<INordetiaNavigationService>();
			// Posted to the dispatcher because navigation and window activation must run on the UI
			// thread.
			Application.Current.Dispatcher.BeginInvoke(new Action(state.NavigateToSettings), new object[0]);
			return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86490));
		}

		static SettingsNavigationPipeHandler()
		{
			SettingsNavigationPipeHandler.Logger = LogManager.GetCurrentClassLogger();
		}

		private static ILogger Logger;

		private sealed class SettingsNavigationState
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void NavigateToSettings()
			{
				// Blocks until the navigation task finishes, so the main window is activated only
				// after the settings workspace has been opened.
				navigationService.NavigateToWorkspace(typeof(SettingsViewModel), null).Wait();
				((Nordetia.Windows.Tray.App)Application.Current).ActivateMainWindow();
			}

			public INordetiaNavigationService navigationService;
		}
	}
}
