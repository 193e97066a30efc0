/*
 * Reply to an evaluation license request, read by Newtonsoft.Json from the hyphenated names on its
 * members. The issued license file arrives as base64 text.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class EvalLicenseResponse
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
            // Only response code 100 counts as an issued license. Every other code returns false,
            // including 0 when the reply omits the code.
            return ResponseCode == 100;
        }
    }


}
