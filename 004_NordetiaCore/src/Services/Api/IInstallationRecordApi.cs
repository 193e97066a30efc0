/*
 * Declares an asynchronous call that records an installation from a version string and
 * InstallCampaignParameters.
 */
using System.Threading.Tasks;
using Nordetia.Core.Services.Api.Models;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Api
{
    public interface IInstallationRecordApi
    {
        Task<TusRecordInstallationResponse> RecordInstallation(string version, InstallCampaignParameters campaignParameters);
    }
}
