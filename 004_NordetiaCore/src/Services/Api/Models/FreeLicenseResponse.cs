/*
 * Reply to a free license request, deserialized from hyphenated JSON names. It carries validity
 * flags, a response code, a message, a subscription id and the license file as base64 text.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class FreeLicenseResponse
    {
        /// <summary>
        /// This is a public field rather than a property, but the JsonProperty attribute still maps
        /// it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("found-user")]
        public bool FoundUser;

        [Newtonsoft.Json.JsonProperty("request-is-valid")]
        public bool RequestIsValid { get; set; }


        [Newtonsoft.Json.JsonProperty("response-code")]
        public int ResponseCode { get; set; }


        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }


        [Newtonsoft.Json.JsonProperty("file-content-base-64")]
        public string FileContentBase64 { get; set; }


        [Newtonsoft.Json.JsonProperty("subscription-id")]
        public string SubscriptionId { get; set; }


        public byte[] GetFileContent()
        {
            // Throws when FileContentBase64 is null or not valid base64.
            return System.Convert.FromBase64String(FileContentBase64);
        }

        public bool LicenseIssuedSuccessfully()
        {
            // Response code 100 is the only success value. Any other code, including 0 from a
            // reply without one, gives false.
            return ResponseCode == 100;
        }
    }


}
