/*
 * A person record keyed by its Id, with a name, an external cluster id, an identification status
 * and an optional thumbnail id. It owns face and suggestion collections, which start empty.
 */
using System;
using System.Collections.Generic;
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
    public class Person : IKeyedEntity<long>
    {
        /// <summary>
        /// Exposes Id through IKeyedEntity so that generic keyed code can read it.
        /// </summary>
        public long Key => Id;
        public long Id { get; set; }
        public string Name { get; set; }
        public string ExternalClusterId { get; set; }
        public PersonIdentificationStatus IdentificationStatus { get; set; }
        public DateTime CreateDate { get; set; }
        public long? ThumbnailId { get; set; }

        public ICollection<Face> Faces { get; set; }
        public ICollection<Suggestion> Suggestions { get; set; }

        public Person()
        {
            Faces = new HashSet<Face>();
            Suggestions = new HashSet<Suggestion>();
        }
    }
}
