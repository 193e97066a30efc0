/*
 * Exposes a read-only Key of the generic type T.
 */
namespace Nordetia.Repository.Models
{
    public interface IKeyedEntity<T>
    {
        T Key { get; }
    }
}
