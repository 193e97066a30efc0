/*
 * Snapshot of an image-keyword link keyed by its Id, converting to and from the repository's
 * NordetiaImageKeyword. The keyword's text is copied in for display but is not carried back on
 * conversion.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedNordetiaImageKeyword : IKeyedEntity<long>
    {
        public long Key => Id;
        public long Id { get; set; }
        public long NordetiaImageId { get; set; }
        public long KeywordId { get; set; }
        public string KeywordText { get; set; }

        public static TrackedNordetiaImageKeyword FromNordetiaImageKeyword(NordetiaImageKeyword imageKeyword)
        {
            // KeywordText is null when the source has no Keyword object, because of the
            // null-conditional access.
            return new TrackedNordetiaImageKeyword
            {
                Id = imageKeyword.Id,
                NordetiaImageId = imageKeyword.NordetiaImageId,
                KeywordId = imageKeyword.KeywordId,
                KeywordText = imageKeyword.Keyword?.Text
            };
        }

        /// <summary>
        /// Only the three ids are copied. KeywordText is dropped and no Keyword object is set on
        /// the result.
        /// </summary>
        public static NordetiaImageKeyword ToNordetiaImageKeyword(TrackedNordetiaImageKeyword affectedImageKeywordRelation)
        {
            return new NordetiaImageKeyword
            {
                Id = affectedImageKeywordRelation.Id,
                KeywordId = affectedImageKeywordRelation.KeywordId,
                NordetiaImageId = affectedImageKeywordRelation.NordetiaImageId
            };
        }
    }
}
