/*
 * Holds the sign-up details sent to request a registration code, serialized under hyphenated JSON
 * names. The constructor sets all four values, and the private setters stop outside code from
 * changing them afterwards.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api.Models
{
    public class RegistrationCodeRequest
    {
        /// <summary>
        /// Address this request is posted to; not part of the body.
        /// </summary>
        public const string URI = "https://tus-api.example/tus/sendRegistrationCode";

        [JsonProperty("first-name")]
        public string FirstName { get; private set; }

        [JsonProperty("last-name")]
        public string LastName { get; private set; }

        [JsonProperty("email-address")]
        public string EmailAddress { get; private set; }

        [JsonProperty("where-did-you-hear")]
        public string WhereDidYouHear { get; private set; }

        public RegistrationCodeRequest(
            string firstName,
            string lastName,
            string emailAddress,
            string whereDidYouHear)
        {
            FirstName = firstName;
            LastName = lastName;
            EmailAddress = emailAddress;
            WhereDidYouHear = whereDidYouHear;
        }
    }
}
