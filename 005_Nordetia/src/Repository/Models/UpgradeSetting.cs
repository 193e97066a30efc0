/*
 * Holds a string key and value tagged with a build number.
 */
namespace Nordetia.Repository.Models
{
    public class UpgradeSetting
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public int BuildNumber { get; set; }
    }
}
