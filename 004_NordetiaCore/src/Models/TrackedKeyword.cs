/*
 * Core-side copy of a repository Keyword, keyed by Id. FromKeyword and ToKeyword copy Id and Text
 * in each direction.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public class TrackedKeyword: IKeyedEntity<long>
    {
        public long Id { get; set; }
        public string Text { get; set; }

        public long Key
        {
            get
            {
                return Id;
            }
        }

        /// <summary>
        /// Reads keyword without a null check, so a null argument throws.
        /// </summary>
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
                Text = Text,
            };
        }
    }
}
