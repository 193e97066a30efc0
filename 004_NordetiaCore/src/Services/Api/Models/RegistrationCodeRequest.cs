/*
 * Request body asking the service to send a registration code, serialized under hyphenated JSON
 * names, and URI is its endpoint.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class RegistrationCodeRequest
    {
        public const string URI = "https://licensing-api.example/tus/sendRegistrationCode";

        /// <summary>
        /// All four values have private setters, so only the constructor sets them, passing on
        /// whatever it is given, nulls included.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("first-name")]
        public string FirstName { get; private set; }


        [Newtonsoft.Json.JsonProperty("last-name")]
        public string LastName { get; private set; }


        [Newtonsoft.Json.JsonProperty("email-address")]
        public string EmailAddress { get; private set; }


        [Newtonsoft.Json.JsonProperty("where-did-you-hear")]
        public string WhereDidYouHear { get; private set; }


        public RegistrationCodeRequest(string firstName, string lastName, string emailAddress, string whereDidYouHear)
        {
            FirstName = firstName;
            LastName = lastName;
            EmailAddress = emailAddress;
            WhereDidYouHear = whereDidYouHear;
        }
    }
}
