/*
 * Entity holding a user id and an API key under a numeric Id.
 */
namespace Nordetia.Repository.Models
{
	public class ArApiConfig
	{
		public long Id { get; set; }
		public string UserId { get; set; }
		public string ApiKey { get; set; }
		private bool UserCreated { get; set; }
	}
}
