/*
 * Request body for a free license, serialized by Newtonsoft.Json under hyphenated JSON names, and
 * URI is its endpoint. Besides the action and license type, it carries the email address, the
 * subscription id and four campaign fields describing how the install was reached.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class FreeLicenseRequest
    {
        public const string URI = "https://licensing-api.example/tus/getFreeLicense";

        /// <summary>
        /// The wire form of Action and LicenseType depends on how their enum types are set up for
        /// Newtonsoft.Json.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("action")]
        public FreeLicenseAction Action { get; set; }


        [Newtonsoft.Json.JsonProperty("license-type")]
        public FreeLicenseRequestType LicenseType { get; set; }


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
