/*
 * Stands in for the update service without any network call, answering with a task that is already
 * complete.
 */
namespace Nordetia.Core.Services.Api
{
    using System.Threading.Tasks;
    using Platform;

    public class MockUpdateApi : IUpdateApi
    {
        private readonly IPlatformServices _platformServices;

        public MockUpdateApi(IPlatformServices platformServices)
        {
            _platformServices = platformServices;
        }

        public Task<TusCheckForClientUpdateResponse> CheckForClientUpdates(string subscriptionId)
        {
            // Reports the running build number as the latest version ID, with empty version text
            // and URL. The subscriptionId argument is ignored.
            var result = Task.FromResult(new TusCheckForClientUpdateResponse
            {
                LatestVersionId = _platformServices.GetApplicationBuildNumber(),
                LatestVersion = string.Empty,
                Url = string.Empty
            });

            return result;
        }
    }
}
