/*
 * Entity proposing a person for a face on an image. All three foreign keys are non-nullable longs,
 * so each suggestion must reference an image, a person and a face. Key exposes Id.
 */
using System;
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
	public class Suggestion : IKeyedEntity<long>
	{
		public long Key => Id;

		public Suggestion()
		{
		}

		public long Id { get; set; }
		public long NordetiaImageId { get; set; }
		public NordetiaImage NordetiaImage { get; set; }
		public long PersonId { get; set; }
		public Person Person { get; set; }
		public long FaceId { get; set; }
		public Face Face { get; set; }
		public DateTime CreateDate { get; set; }
	}
}
