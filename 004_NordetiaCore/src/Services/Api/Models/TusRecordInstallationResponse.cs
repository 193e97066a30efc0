/*
 * Reply to an installation record: a message and the installation count, which reads as 0 when the
 * reply omits it.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class TusRecordInstallationResponse
    {
        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }


        [Newtonsoft.Json.JsonProperty("installation-count")]
        public int InstallationCount { get; set; }
    }

}
