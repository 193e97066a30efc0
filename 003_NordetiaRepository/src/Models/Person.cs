/*
 * Entity for a named person tied to detected faces, suggestions and group memberships, with an
 * identification status and an optional thumbnail id. The constructor creates each collection as
 * an empty HashSet, so a new person can take faces or memberships without null checks. Key exposes
 * Id for IKeyedEntity.
 */
using Nordetia.Repository.Enums;
using System;
using System.Collections.Generic;

namespace Nordetia.Repository.Models
{
	public class Person : IKeyedEntity<long>
	{
		public long Key => Id;

		public long Id { get; set; }
		public string Name { get; set; }
		public string ExternalClusterId { get; set; }
		public PersonIdentificationStatus IdentificationStatus { get; set; }
		public DateTime CreateDate { get; set; }

		//[Optional]
		public long? ThumbnailId { get; set; }

		public ICollection<Face> Faces { get; set; }
		public ICollection<Suggestion> Suggestions { get; set; }
		/// <summary>
		/// Links to groups go through the PersonGroupMember join entity, not directly to
		/// PersonGroup.
		/// </summary>
		public ICollection<PersonGroupMember> GroupMembers { get; set; }

		public Person()
		{
			Faces = new HashSet<Face>();
			Suggestions = new HashSet<Suggestion>();
			GroupMembers = new HashSet<PersonGroupMember>();
		}
	}
}
