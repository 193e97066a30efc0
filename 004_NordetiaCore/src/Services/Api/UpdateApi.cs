/*
 * Asks the update endpoint for the latest client version, using a GET signed with the API key plus
 * the subscription id.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using NLog;
using Nordetia.NorriNex.Services;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Services.Api
{
    public class UpdateApi : BaseApi, IUpdateApi
    {
        private Logger logger = LogManager.GetCurrentClassLogger();

        protected override TimeSpan RequestTimeout => TimeSpan.FromSeconds(90);

        /// <summary>
        /// Guarded by Initialized so the extra headers are added only once.
        /// DefaultRequestHeaders.Add appends, so repeated calls would otherwise stack duplicate
        /// values.
        /// </summary>
        protected override void Init(string apiUrl)
        {
            if (!Initialized)
            {
                base.Init(apiUrl);

                httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate, br");
                httpClient.DefaultRequestHeaders.Add("User-Agent", "TagThatPhoto/1.0");
            }
        }

        public async Task<TusCheckForClientUpdateResponse> CheckForClientUpdates(string subscriptionId)
        {
            logger.Debug("SubscriptionId => {0}", subscriptionId);

            // A null or empty subscription id stops the call before any request, since it is part
            // of the signed key.
            if (string.IsNullOrEmpty(subscriptionId)) throw new InvalidOperationException(nameof(subscriptionId));
            var request = new TusCheckForClientUpdateRequest();

            string requestUrl = request.GetEncodedUrl();
            Init(requestUrl);

            string authHeaderValue = Cryptography.GenerateHMACAuthHeaderValue(API_SECRET, API_KEY + subscriptionId);
            // Authorization is reassigned on every call, unlike the headers added in Init, so a
            // changed subscription id takes effect.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("amx", string.Format("{0}:{1}", API_KEY + subscriptionId, authHeaderValue));

            ApiResponseModel<TusCheckForClientUpdateResponse> response = await SendRequestAndParseResponse<TusCheckForClientUpdateResponse>(HttpMethod.Get, requestUrl);

            if (response.Success)
                logger.Info("Response for CheckForClientUpdates {}", response.Body.ToString());
            else
                logger.Debug("CheckForClientUpdates request was not successful");

            // Returned on both branches; only the log level differs between success and failure.
            return response.Body;
        }
    }
}
