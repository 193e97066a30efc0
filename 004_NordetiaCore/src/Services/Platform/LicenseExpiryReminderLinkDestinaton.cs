/*
 * Destinations for a license expiry reminder link; LicenseDialog is the default value.
 */
namespace Nordetia.Core.Services.Platform
{
    public enum LicenseExpiryReminderLinkDestinaton
    {
        LicenseDialog,

        TagThatPhotoWebsite
    }
}
