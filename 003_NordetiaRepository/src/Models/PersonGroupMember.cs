/*
 * Join entity linking one PersonGroup to one Person through both ids and navigations.
 */
namespace Nordetia.Repository.Models
{
	public class PersonGroupMember
	{
		public long PersonGroupId { get; set; }
		public PersonGroup PersonGroup { get; set; }
		public long PersonId { get; set; }
		public Person Person { get; set; }
	}
}
