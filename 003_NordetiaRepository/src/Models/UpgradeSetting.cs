/*
 * Key-value row identified by its string Key, holding an optional Value and a BuildNumber.
 */
using System.ComponentModel.DataAnnotations;

namespace Nordetia.Repository.Models;

public class UpgradeSetting
{
    [Key]
    public string Key { get; set; } = null!;

    public string? Value { get; set; }

    public int BuildNumber { get; set; }
}
