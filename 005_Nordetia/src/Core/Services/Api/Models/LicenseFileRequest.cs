/*
 * Carries the body of a license file request, with each property written by Newtonsoft.Json under
 * its hyphenated JSON name. The constructor fills the email, the registration code and the four
 * campaign fields from optional install campaign parameters.
 */
using Newtonsoft.Json;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Api.Models
{
    public class LicenseFileRequest
    {
        /// <summary>
        /// Address this request is posted to; as a constant it is not part of the serialized body.
        /// </summary>
        public const string URI = "https://tus-api.example/tus/getLicenseFile";

        /// <summary>
        /// The email has a private setter, so only the constructor can set it, unlike the other
        /// properties.
        /// </summary>
        [JsonProperty("email-address")]
        public string EmailAddress { get; private set; }

        [JsonProperty("registration-code")]
        public string RegistrationCode { get; set; }
       
        [JsonProperty("campaign")]
        public string Campaign { get; set; }
       
        [JsonProperty("campaign-source")]
        public string CampaignSource { get; set; }
       
        [JsonProperty("campaign-pubid")]
        public string CampaignPubId { get; set; }
       
        [JsonProperty("campaign-templateid")]
        public string CampaignTemplateId { get; set; }

        public LicenseFileRequest(string emailAddress, string registrationCode, InstallCampaignParameters campaignParameters)
        {
            EmailAddress = emailAddress;
            RegistrationCode = registrationCode;

            // Null-conditional reads leave all four campaign fields null when no campaign
            // parameters are passed, so the request still builds.
            Campaign = campaignParameters?.Campaign;
            CampaignSource = campaignParameters?.Source;
            CampaignPubId = campaignParameters?.PubId;
            CampaignTemplateId = campaignParameters?.TemplateId;
        }
    }
}
