/*
 * Enums naming an evaluation license request's action and its kind.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public enum EvalLicenseAction
    {
        Issue,
        Upgrade
    }

    public enum EvalLicenseRequestType
    {
        Standard,
        Extended
    }
}
