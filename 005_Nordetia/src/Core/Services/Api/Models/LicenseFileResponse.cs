/*
 * Receives the license service's reply: flags for the user, request, code, license and
 * subscription checks, a message, and the license file as Base64 text that GetFileContent decodes
 * into bytes.
 */
using Newtonsoft.Json;
using System;

namespace Nordetia.Core.Services.Api.Models
{
    public class LicenseFileResponse
    {
        [JsonProperty("found-user")]
        public bool FoundUser;

        [JsonProperty("request-is-valid")]
        public bool RequestIsValid { get; set; }

        [JsonProperty("code-is-valid")]
        public bool CodeIsValid { get; set; }

        [JsonProperty("active-license")]
        public bool ActiveLicense { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("file-content-base-64")]
        public string FileContentBase64 { get; set; }

        [JsonProperty("found-subscription")]
        public bool FoundSubscription { get; set; }

        public byte[] GetFileContent()
        {
            // Throws ArgumentNullException when no file content came back and FormatException on
            // malformed Base64.
            byte[] licenseFileContentBytes = Convert.FromBase64String(FileContentBase64);

            return licenseFileContentBytes;
        }
    }
}
