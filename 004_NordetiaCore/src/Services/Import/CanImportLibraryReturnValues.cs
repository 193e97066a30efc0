namespace Nordetia.Core.Services.Import;

/// <summary>
/// Codes an <see cref="IImageImportProvider"/> returns from CanImportLibrary for the checks
/// every provider shares; 0 means the folder can be imported.
/// </summary>
public enum CanImportLibraryReturnValues
{
  PathInvalid = ErrorCodes.ERR_FOLDER_NOT_EXIST,
  NotValidLibrary = ErrorCodes.ERR_INVALID_LIBRARY_PATH
}
