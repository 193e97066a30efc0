/*
 * Named system folders that IPlatformServices.GetKnownFolderPath resolves to filesystem paths.
 */
namespace Nordetia.Core.Services.Platform
{
    public enum KnownFolder
    {
        Downloads,
        Desktop,
        MyPictures,
        /// <summary>
        /// Documents folder.
        /// </summary>
        Documents,
    }
}
