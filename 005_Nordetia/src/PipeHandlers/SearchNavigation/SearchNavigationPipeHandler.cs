/*
 * Opens the search workspace for a folder in the main window when asked over the pipe. The payload
 * must hold exactly one path, and that path must belong to a library. The navigation is posted to
 * the WPF dispatcher, so the reply is returned before the navigation happens. A nested state
 * object carries the path and the navigation service into the dispatched call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using Zejji.Entity;
using MvvmCross;
using NLog;
using PipeHandlers.Base;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Nordetia.ViewModels;
using Nordetia.Windows.Ipc;
using Nordetia.Windows.Tray;

namespace PipeHandlers.SearchNavigation
{
	internal class SearchNavigationPipeHandler : PipeHandlerBase
	{
		public override string CommandName
		{
			get
			{
				return StringTable.StringTable.GetResourceString(654);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override PipeMessage HandleMessage(PipeMessage pipeMessage)
		{
			SearchNavigationState state = new SearchNavigationState();
			SearchNavigationPipeHandler.Logger.Debug(StringTable.StringTable.GetResourceString(86186), pipeMessage.ToString());
			state.paths = pipeMessage.Payload.Split(new char[] { '|' });
			// More than one '|'-separated part is rejected, so the path itself cannot contain '|'.
			if (state.paths == null || state.paths.Length != 1)
			{
				return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86406));
			}
			string folderPath = state.paths[0];
			Library library = null;
			ILibraryService libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
			// A read-only scope is opened just for the library lookup and is disposed before
			// anything is posted to the UI thread.
			using (IDbContextReadOnlyScope dbContextScope = this.GetScopeFactory().CreateReadOnly(DbContextScopeOption.JoinExisting))
			{
				library = libraryService.FindLibraryFromPath(folderPath);
			}
			// The library is only checked for existence here. The search uses the raw path, not
			// the library.
			if (library == null)
			{
				return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(87186));
			}
			state.navigationService = Mvx.IoCProvider.Resolve<INordetiaNavigationService>();
			// Navigation and window activation touch WPF objects, so they run on the application's
			// dispatcher thread. The state fields must be set before this call.
			Application.Current.Dispatcher.BeginInvoke(new Action(state.NavigateToSearch), new object[0]);
			return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86490));
		}

		static SearchNavigationPipeHandler()
		{
			SearchNavigationPipeHandler.Logger = LogManager.GetCurrentClassLogger();
		}

		private static ILogger Logger;

		private sealed class SearchNavigationState
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void NavigateToSearch()
			{
				SearchViewModelParameters searchViewModelParameters = new SearchViewModelParameters();
				// paths[0] is the same single path that was validated and looked up by
				// HandleMessage.
				searchViewModelParameters.SearchFolder = paths[0];
				navigationService.NavigateToWorkspace<SearchViewModelParameters>(typeof(SearchViewModel), searchViewModelParameters, null);
				((Nordetia.Windows.Tray.App)Application.Current).ActivateMainWindow();
			}

			public string[] paths;

			public INordetiaNavigationService navigationService;
		}
	}
}
