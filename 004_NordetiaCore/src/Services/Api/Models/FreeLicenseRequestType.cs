/*
 * Enums for a free license request's action and its single request type, Free.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public enum FreeLicenseAction
    {
        Issue,
        Upgrade
    }

    public enum FreeLicenseRequestType
    {
        Free
    }
}
