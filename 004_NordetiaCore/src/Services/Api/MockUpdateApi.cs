/*
 * Update check that makes no network call. It returns an already completed task that reports the
 * running build number as the latest version, with empty version text and URL, so LatestVersionId
 * always equals the current build.
 */
using System.Threading.Tasks;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Api
{
    public class MockUpdateApi : IUpdateApi
    {
        private IPlatformServices platformServices;

        public MockUpdateApi( IPlatformServices platformServices )
        {
            this.platformServices = platformServices;
        }

        public Task<TusCheckForClientUpdateResponse> CheckForClientUpdates( string subscriptionId )
        {
            return Task.FromResult( new TusCheckForClientUpdateResponse
            {
                LatestVersionId = platformServices.GetApplicationBuildNumber(),
                LatestVersion = string.Empty,
                Url = string.Empty
            } );
        }
    }
}
