/*
 * Reply to a license file request. It holds flags for whether the user, the code, a subscription
 * and an active license were found, plus a message and the license file as base64.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class LicenseFileResponse
    {
        /// <summary>
        /// This is a public field rather than a property, but the JsonProperty attribute still maps
        /// it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("found-user")]
        public bool FoundUser;

        [Newtonsoft.Json.JsonProperty("request-is-valid")]
        public bool RequestIsValid { get; set; }


        [Newtonsoft.Json.JsonProperty("code-is-valid")]
        public bool CodeIsValid { get; set; }


        [Newtonsoft.Json.JsonProperty("active-license")]
        public bool ActiveLicense { get; set; }


        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }


        [Newtonsoft.Json.JsonProperty("file-content-base-64")]
        public string FileContentBase64 { get; set; }


        [Newtonsoft.Json.JsonProperty("found-subscription")]
        public bool FoundSubscription { get; set; }


        public byte[] GetFileContent()
        {
            // Decodes FileContentBase64 to raw bytes. Null or malformed text throws.
            return System.Convert.FromBase64String(FileContentBase64);
        }
    }

}
