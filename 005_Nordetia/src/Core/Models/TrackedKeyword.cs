/*
 * Wraps a keyword's Id and Text as a mutable object keyed by Id, and copies both fields to and
 * from the repository Keyword model.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedKeyword : IKeyedEntity<long>
    {
        public long Id { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Key mirrors Id, so it changes whenever Id does.
        /// </summary>
        public long Key => Id;

        public static TrackedKeyword FromKeyword(Keyword keyword)
        {
            return new TrackedKeyword
            {
                Id = keyword.Id,
                Text = keyword.Text
            };
        }


        public Keyword ToKeyword()
        {
            return new Keyword
            {
                Id = Id,
                Text = Text
            };
        }
    }
}
