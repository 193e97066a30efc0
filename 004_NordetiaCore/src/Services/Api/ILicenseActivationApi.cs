using System.Threading.Tasks;
using Nordetia.Core.Constants;
using Nordetia.Core.DependencyInjection;
using Nordetia.Core.Services.Configuration;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.System;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Remote activation of the current license; takes no arguments, so what it needs comes from
    /// state the implementation holds.
    /// </summary>
    public interface ILicenseActivationApi
    {
        Task<TusActivateLicenseResponse> ActivateLicense();
    }
}
