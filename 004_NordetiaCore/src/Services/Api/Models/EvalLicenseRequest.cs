/*
 * Request body for an evaluation license. It is serialized by Newtonsoft.Json under the hyphenated
 * names in its JsonProperty attributes, and URI is the endpoint it is sent to. The four campaign
 * fields carry install campaign details alongside the email address and subscription id.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class EvalLicenseRequest
    {
        public const string URI = "https://licensing-api.example/tus/getEvalLicense";

        /// <summary>
        /// The wire form of Action and LicenseType depends on how their enum types are set up for
        /// Newtonsoft.Json.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("action")]
        public EvalLicenseAction Action { get; set; }


        [Newtonsoft.Json.JsonProperty("license-type")]
        public EvalLicenseRequestType LicenseType { get; set; }


        [Newtonsoft.Json.JsonProperty("email-address")]
        public string EmailAddress { get; set; }


        [Newtonsoft.Json.JsonProperty("subscription-id")]
        public string SubscriptionId { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign")]
        public string Campaign { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign-source")]
        public string CampaignSource { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign-pubid")]
        public string CampaignPubId { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign-templateid")]
        public string CampaignTemplateId { get; set; }
    }

}
