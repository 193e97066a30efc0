/*
 * Represents the link between an image and a keyword, keyed by its own Id, and converts to and
 * from the repository NordetiaImageKeyword.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedNordetiaImageKeyword: IKeyedEntity<long>
    {
        public long Key
        {
            get
            {
                return Id;
            }
        }

        public long Id { get; set; }

        public long NordetiaImageId { get; set; }
        public long KeywordId { get; set; }

        public string KeywordText { get; set; }

        /// <summary>
        /// KeywordText is taken from the related Keyword when one is attached and is null when
        /// Keyword is null.
        /// </summary>
        public static TrackedNordetiaImageKeyword FromNordetiaImageKeyword(NordetiaImageKeyword imageKeyword)
        {
            return new TrackedNordetiaImageKeyword
            {
                Id = imageKeyword.Id,
                NordetiaImageId = imageKeyword.NordetiaImageId,
                KeywordId = imageKeyword.KeywordId,
                KeywordText = imageKeyword.Keyword?.Text
            };
        }

        /// <summary>
        /// Static rather than instance. Only the three ids go back to the repository entity, so
        /// KeywordText is dropped and the new entity's Keyword is left unset.
        /// </summary>
        public static NordetiaImageKeyword ToNordetiaImageKeyword(TrackedNordetiaImageKeyword affectedImageKeywordRelation)
        {
            return new NordetiaImageKeyword
            {
                Id = affectedImageKeywordRelation.Id,
                KeywordId = affectedImageKeywordRelation.KeywordId,
                NordetiaImageId = affectedImageKeywordRelation.NordetiaImageId,
            };
        }
    }
}
