/*
 * Pairs a numeric Id with a raw byte array of thumbnail data.
 */
namespace Nordetia.Repository.Models
{
    public class Thumbnail
    {
        public long Id { get; set; }
        public byte[] Data { get; set; }
    }
}
