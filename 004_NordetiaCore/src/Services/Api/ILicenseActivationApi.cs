/*
 * Declares a parameterless asynchronous license activation that returns a
 * TusActivateLicenseResponse.
 */
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;

namespace Nordetia.Core.Services.Api
{
    public interface ILicenseActivationApi
    {
        Task<TusActivateLicenseResponse> ActivateLicense();
    }
}
