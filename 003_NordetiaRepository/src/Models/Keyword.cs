using System;
using System.Collections.Generic;

namespace Nordetia.Repository.Models
{
	/// <summary>
	/// A keyword text. It links to images through the NordetiaImageKeyword join entity.
	/// </summary>
	public class Keyword : IKeyedEntity<long>
	{
		public long Id { get; set; }
		public string Text { get; set; }
		public DateTime CreateDate { get; set; }
		public ICollection<NordetiaImageKeyword> NordetiaImageKeywords { get; set; }

		public long Key => Id;
		public Keyword()
		{
			// The collection is set here so callers can add to it without a null check.
			NordetiaImageKeywords = new HashSet<NordetiaImageKeyword>();
		}
	}
}
