/*
 * Links an image, a face found in it and a person proposed for that face, with a creation time;
 * Key exposes Id for IKeyedEntity<long>.
 */
using System;

namespace Nordetia.Repository.Models
{
    public class Suggestion : IKeyedEntity<long>
    {  
        public long Key => Id;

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
