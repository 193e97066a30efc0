/*
 * Entity for a named group of people with a color index and an optional thumbnail id. Members go
 * through PersonGroupMember and start as an empty HashSet.
 */
using System;
using System.Collections.Generic;

namespace Nordetia.Repository.Models
{
	public class PersonGroup : IKeyedEntity<long>
	{
		public PersonGroup()
		{
			Members = new HashSet<PersonGroupMember>();
		}

		public long Key => Id;
		public long Id { get; set; }
		public string Name { get; set; }
		public DateTime CreateDate { get; set; }

		//[Optional]
		public long? ThumbnailId { get; set; }
		public int ColorIndex { get; set; }

		public ICollection<PersonGroupMember> Members { get; set; }
	}
}
