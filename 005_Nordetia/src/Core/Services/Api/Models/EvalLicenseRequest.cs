/*
 * Models the JSON body of an evaluation-license request: Newtonsoft writes each property under the
 * hyphenated key named in its JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api.Models
{
    public class EvalLicenseRequest
    {
        /// <summary>
        /// Being const, the address is compiled into callers and can be read without an instance.
        /// </summary>
        public const string URI = "https://updates.example/tus/getEvalLicense";

        [JsonProperty("action")] public EvalLicenseAction Action { get; set; }

        [JsonProperty("license-type")] public EvalLicenseRequestType LicenseType { get; set; }

        [JsonProperty("email-address")] public string EmailAddress { get; set; }


        [JsonProperty("subscription-id")] public string SubscriptionId { get; set; }


        [JsonProperty("campaign")] public string Campaign { get; set; }


        [JsonProperty("campaign-source")] public string CampaignSource { get; set; }


        [JsonProperty("campaign-pubid")] public string CampaignPubId { get; set; }


        [JsonProperty("campaign-templateid")] public string CampaignTemplateId { get; set; }
    }
}
