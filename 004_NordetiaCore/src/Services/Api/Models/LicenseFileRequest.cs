/*
 * Request body for fetching a license file with a registration code. It is serialized by
 * Newtonsoft.Json under hyphenated names, and URI is its endpoint. The constructor fills every
 * field, copying the four campaign values from the install campaign parameters.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class LicenseFileRequest
    {
        public const string URI = "https://licensing-api.example/tus/getLicenseFile";

        /// <summary>
        /// The private setter means the email address can only be set through the constructor.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("email-address")]
        public string EmailAddress { get; private set; }


        [Newtonsoft.Json.JsonProperty("registration-code")]
        public string RegistrationCode { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign")]
        public string Campaign { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign-source")]
        public string CampaignSource { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign-pubid")]
        public string CampaignPubId { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign-templateid")]
        public string CampaignTemplateId { get; set; }


        public LicenseFileRequest(string emailAddress, string registrationCode, Nordetia.Core.Services.Platform.InstallCampaignParameters campaignParameters)
        {
            EmailAddress = emailAddress;
            RegistrationCode = registrationCode;
            // With null campaignParameters, the null-conditional access leaves all four campaign
            // fields null instead of throwing.
            Campaign = campaignParameters?.Campaign;
            CampaignSource = campaignParameters?.Source;
            CampaignPubId = campaignParameters?.PubId;
            CampaignTemplateId = campaignParameters?.TemplateId;
        }
    }
}
