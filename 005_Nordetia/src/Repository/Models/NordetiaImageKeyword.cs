/*
 * Links one NordetiaImage to one Keyword, holding each side's id alongside its navigation
 * property.
 */
namespace Nordetia.Repository.Models
{
    public class NordetiaImageKeyword
    {
        public long Id { get; set; }
        public long NordetiaImageId { get; set; }
        public NordetiaImage NordetiaImage { get; set; }
        public long KeywordId { get; set; }
        public Keyword Keyword { get; set; }
    }
}
