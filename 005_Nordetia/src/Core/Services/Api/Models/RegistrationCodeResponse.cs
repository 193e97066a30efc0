/*
 * Reply to a registration code request, with a message and flags for a valid request and an
 * already used email.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api.Models
{
    public class RegistrationCodeResponse
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("request-is-valid")]
        public bool RequestIsValid { get; set; }

        [JsonProperty("duplicate-email")]
        public bool DuplicateEmail { get; set; }
    }
}
