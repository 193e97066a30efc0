/*
 * Join entity linking one NordetiaImage to one Keyword through attribute mapping, with its own Id
 * key rather than a composite key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nordetia.Repository.Models;

public class NordetiaImageKeyword //join table
{
    [Key]
    public long Id { get; set; }

    public long NordetiaImageId { get; set; }

    [ForeignKey("NordetiaImageId")]
    public virtual NordetiaImage? NordetiaImage { get; set; } = null!;

    public long KeywordId { get; set; }

    [ForeignKey("KeywordId ")]
    public virtual Keyword? Keyword { get; set; } = null!;
}
