/*
 * Image states with explicit values; Normal is 0 and so the default.
 */
namespace Nordetia.Repository.Models
{
    public enum NordetiaImageStatus
    {
        Normal = 0,
        Hidden = 1,
        Removed = 2
    }
}
