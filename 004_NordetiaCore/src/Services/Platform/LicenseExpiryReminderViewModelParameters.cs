/*
 * Carries the body text, link text and link destination for a license expiry reminder view.
 */
namespace Nordetia.Core.Services.Platform
{
    public class LicenseExpiryReminderViewModelParameters
    {
        public string BodyText { get; set; }
        public string LicenseDialogLinkText { get; set; }
        public LicenseExpiryReminderLinkDestinaton LinkDestinaton { get; set; }
    }

}
