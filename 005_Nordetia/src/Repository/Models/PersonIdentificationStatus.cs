/*
 * Whether a person is identified; NotIdentified is 0, the default value.
 */
namespace Nordetia.Repository.Models
{
    public enum PersonIdentificationStatus
    {
        NotIdentified = 0,
        Identified = 1
    }
}
