/*
 * Holds the reply to a free-license request. Callers test LicenseIssuedSuccessfully, which is true
 * only for response code 100, before decoding the license file.
 */
using Newtonsoft.Json;
using System;
using Nordetia.Core.Services.Api.Models.Json;

namespace Nordetia.Core.Services.Api.Models
{
    public class FreeLicenseResponse
    {
        [JsonProperty("found-user")] public bool FoundUser;

        [JsonProperty("request-is-valid")] public bool RequestIsValid { get; set; }

        [JsonProperty("response-code")] public int ResponseCode { get; set; }

        [JsonProperty("message")] public string Message { get; set; }


        [JsonProperty("file-content-base-64")] public string FileContentBase64 { get; set; }

        [JsonProperty("subscription-id")] public string SubscriptionId { get; set; }

        public byte[] GetFileContent()
        {
            // FromBase64String throws ArgumentNullException when FileContentBase64 is null and
            // FormatException when it is not valid Base64.
            var data = Convert.FromBase64String(FileContentBase64);
            return data;
        }

        public bool LicenseIssuedSuccessfully()
        {
            return ResponseCode == 100;
        }
    }
}
