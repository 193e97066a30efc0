/*
 * Plain data holder pairing a numeric id and user id with an API key string.
 */
namespace Nordetia.Repository.Models
{
    public class ArApiConfig
    {
        public long Id { get; set;}

        public string UserId { get; set; }

        public string ApiKey { get; set; }
        private bool UserCreated { get; set; }
    }
}
