using System;
using System.IO;
using NLog;
using PipeHandlers.Base;
using Nordetia.Core.Services.Entities;
using Nordetia.Windows.Ipc;
using Nordetia.Windows.Tray.Ipc;

namespace LibraryCheckIpc;

internal class LibraryExistsHandler : PipeHandlerBase
{
	private static readonly ILogger Logger;

	public override string CommandName
	{
		get { return PipeMessage.MSG_ID_LIBRARY_QUERY; }
	}

	/// <summary>
	/// Accepts exactly one path, and a payload containing '|' is rejected with the same reply as an
	/// empty one.
	/// </summary>
	public override PipeMessage HandleMessage(PipeMessage message)
	{
		string[] filePaths = message.Payload.Split(new char[1] { '|' });
		if (filePaths == null || filePaths.Length == 0 || filePaths.Length > 1)
		{
			return PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, "Did not receive any file paths");
		}
		// A path that lies inside a library is refused, and a path outside every library gets the
		// "empty" text below. Both replies use the response type.
		if (MvvmCross.Mvx.IoCProvider.Resolve<ILibraryService>().FindLibraryFromPath(filePaths[0]) != null)
		{
			return PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, $"{"Input file"} is contained inside a Library. You must copy the file elsewhere before attempting to copy it to the Clipboard.");
		}
		return PipeMessage.CreatePipeMessage(PipeMessage.MSG_ID_RESPONSE, $"{"Input file"} is empty. If you meant to send multiple file paths, make sure to delimit them with the character {'|'}. Example: {"C:/Folder/Path/FileName.jpng|C:/Folder/Path/FileName2.jpng"}");
	}

	static LibraryExistsHandler()
	{
		Logger = LogManager.GetCurrentClassLogger();
	}
}
