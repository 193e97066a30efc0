/*
 * Asks the update service whether a newer client is available, using the HTTP client inherited
 * from BaseApi. CheckForClientUpdates first rejects a missing subscription ID. It then initializes
 * the client once with headers that identify this installation. Next it sets an HMAC-based
 * Authorization header built from the subscription ID. Finally it sends a GET and returns the
 * parsed body, whether or not the call succeeded.
 */
using NLog;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Nordetia.NorriNex.Services;
using Nordetia.Core.Services.Api.Models;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Services.Api
{
    public class UpdateApi : BaseApi, IUpdateApi
    {
        private Logger _log = LogManager.GetCurrentClassLogger();

        protected override TimeSpan RequestTimeout => TimeSpan.FromSeconds(90);


        protected override void Init(string apiUrl)
        {
            // The guard adds the installation headers only once, because a second
            // DefaultRequestHeaders.Add would append duplicate values.
            if (!Initialized)
            {
                base.Init(apiUrl);

                httpClient.DefaultRequestHeaders.Add("tnt-client-id", 
                    ClientInstallationInformation.Id.ToString());
                httpClient.DefaultRequestHeaders.Add("tnt-api-client-version", 
                    ClientInstallationInformation.FriendlyClientVersion);
            }
        }

        public async Task<TusCheckForClientUpdateResponse> CheckForClientUpdates(
            string subscriptionId)
        {
            _log.Debug("CheckForClientUpdates(): subscriptionId = '{0}'", subscriptionId);

            if (string.IsNullOrEmpty(subscriptionId))
            {
                throw new InvalidOperationException("Require a subscription ID for updates.");
            }

            var request = new TusCheckForClientUpdateRequest();

            var encodedUrl = request.GetEncodedUrl();
            Init(encodedUrl);

            // The HMAC covers an empty first argument and the string "subscriptionId=X". The
            // header value becomes "subscriptionId=X:credential", so it carries the signed string
            // next to its HMAC.
            var credential = Cryptography.GenerateHMACAuthHeaderValue(
                string.Empty, $"subscriptionId={subscriptionId}");

            // This is set on every call and replaces the previous credential on the shared client.
            httpClient.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue(
                    "TntAuth", string.Format("{0}:{1}",
                        $"subscriptionId={subscriptionId}", credential));

            var response = await SendRequestAndParseResponse<TusCheckForClientUpdateResponse>(
                HttpMethod.Get, encodedUrl, null);

            if (response.Success)
            {
                _log.Info("Information about available client updates: {0}", response.Body.ToString());
            }
            else
            {
                _log.Debug("No new updates are available");
            }

            // The body is returned on failure too, so callers must inspect it rather than expect
            // an exception.
            return response.Body;
        }
    }
}
