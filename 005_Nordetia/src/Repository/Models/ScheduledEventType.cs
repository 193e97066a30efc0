/*
 * Kinds of scheduled event, numbered implicitly from 0.
 */
namespace Nordetia.Repository.Models
{
    public enum ScheduledEventType
    {
        ActivationReminder,
        LicenseValidityCheck,
        SystemBackupReminder
    }
}
