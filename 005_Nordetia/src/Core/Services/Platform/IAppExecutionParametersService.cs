/*
 * Exposes per-run settings: read-only campaign parameters, two settable API URLs, a campaign tag
 * and a run-on-startup flag.
 */
namespace Nordetia.Core.Services.Platform
{
    public interface IAppExecutionParametersService
    {
        InstallCampaignParameters CampaignParameters { get; }
        string DetCvApiUrl { get; set; }
        string RecPcaApiUrl { get; set; }

        void SetCampaignTag(string campaignTag);
        void SetRunOnStartup(bool runOnStartup);
    }
}
