/*
 * Carries one album name attached to an exported image's XML record.
 */
namespace Nordetia.Core.Services.Import
{
    public class AlbumData
    {
        public string Name;
    }


}
