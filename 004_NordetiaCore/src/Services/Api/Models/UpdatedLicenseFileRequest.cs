/*
 * Request body for an updated license file, identified by email address and subscription id, and
 * URI is its endpoint. The class has no access modifier, so it is internal to its assembly. The
 * email can only be set through the constructor, while SubscriptionId can also be changed
 * afterwards.
 */
namespace Nordetia.Core.Services.Api.Models
{
    class UpdatedLicenseFileRequest
    {
        public const string URI = "https://licensing-api.example/tus/getUpdatedLicenseFile";

        [Newtonsoft.Json.JsonProperty("email-address")]
        public string EmailAddress { get; private set; }


        [Newtonsoft.Json.JsonProperty("subscription-id")]
        public string SubscriptionId { get; set; }

        public UpdatedLicenseFileRequest(string emailAddress, string subscriptionId)
        {
            EmailAddress = emailAddress;
            SubscriptionId = subscriptionId;
        }
    }
}
