/*
 * Entity storing a thumbnail's bytes under a store-generated long Id; Data is required per the
 * ThumbsData snapshot.
 */
namespace Nordetia.Repository.Models
{
	public class Thumbnail
	{
		public long Id { get; set; }
		public byte[] Data { get; set; }
	}
}
