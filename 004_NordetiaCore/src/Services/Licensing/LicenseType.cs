/*
 * License categories returned by GetLicenseType; None is listed first, so default(LicenseType) is
 * None.
 */
namespace Nordetia.Core.Services.Licensing
{
    public enum LicenseType
    {
        None,

        Evaluation,

        Full,

        Lite,

        Free
    }
}
