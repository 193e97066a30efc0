/*
 * Reply to a registration code request: a message, whether the request was valid, and whether the
 * service flagged the email as a duplicate.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class RegistrationCodeResponse
    {
        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }


        [Newtonsoft.Json.JsonProperty("request-is-valid")]
        public bool RequestIsValid { get; set; }


        [Newtonsoft.Json.JsonProperty("duplicate-email")]
        public bool DuplicateEmail { get; set; }
    }

}
