/*
 * Geocodes free-text addresses and coordinates through Nominatim search and reverse-lookup
 * requests, using BaseApi's send-and-parse plumbing. Each public method builds a request object,
 * encodes it into a URL, calls Init with that URL, sends a GET and returns the parsed body,
 * logging the result.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Nordetia.NorriNex.Services;
using Nordetia.Core.Services.Api;

namespace Nordetia.Core.Services
{
    public class LocationApi : BaseApi, ILocationApi
    {
        protected override TimeSpan RequestTimeout
        {
            get
            {
                return TimeSpan.FromSeconds(90);
            }
        }

        protected override void Init(string apiUrl)
        {
            base.Init(apiUrl);

            // Runs after base.Init, so these headers are added on top of the base setup; no-cache
            // asks caches not to reuse a stored result.
            this.httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true
            };

            this.httpClient.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        }

        public async Task<IList<NominatimSearchResponseItem>> NormalizeAddress(string query)
        {
            // Asks for at most five candidates; AddressDetails = 1 requests a broken-down address
            // for each.
            NominatimSearchRequest searchRequest = new NominatimSearchRequest { Query = query, Limit = 5, AddressDetails = 1 };
            var normalizedUrl = searchRequest.GetEncodedUrl();

            // Init is called with the full request URL on every lookup, so header setup is redone
            // each time.
            Init(normalizedUrl);

            var response = await SendRequestAndParseResponse<IList<NominatimSearchResponseItem>>(HttpMethod.Get, normalizedUrl);
            if (response.Success)
            {
                logger.Info("NormalizeAddress Response.Body: {0}", response.Body.ToString());
            }
            else
            {
                logger.Debug("DEBUG-NormalizeAddress Response.Status: {0} {1}");
            }
            return response.Body;
        }

        public async Task<NominatimReverseLookupResponse> ReverseLookup(double latitude, double longitude)
        {
            NominatimReverseLookupRequest lookupRequest = new NominatimReverseLookupRequest { Latitude = latitude, Longitude = longitude };
            var normalizedUrl = lookupRequest.GetEncodedUrl();

            Init(normalizedUrl);

            var response = await SendRequestAndParseResponse<NominatimReverseLookupResponse>(HttpMethod.Get, normalizedUrl, null, null, null);
            if (response.Success)
            {
                logger.Debug("NormalizeAddress Response.Body: {0} at ({1}, {2})", response.Body.ToString(), latitude, longitude);
            }
            else
            {
                logger.Debug("DEBUG-NormalizeAddress Response.Status: {0} {1}");
            }
            // The body is returned on both branches, even when Success is false.
            return response.Body;
        }

        private Logger logger = LogManager.GetCurrentClassLogger();
    }
}
