using System.Threading.Tasks;
using Nordetia.Core.Constants;
using Nordetia.Core.DependencyInjection;
using Nordetia.Core.Services.Api.Models;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.System;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Reports a new installation to the remote service, passing the client version and any install
    /// campaign parameters.
    /// </summary>
    public interface IInstallationRecordApi
    {
        Task<TusRecordInstallationResponse> RecordInstallation(string version, InstallCampaignParameters campaignParameters);
    }
}
