/*
 * Groups an image, a job handle and an untyped State object for a detection job.
 */
namespace Nordetia.Core.Services.Api
{
    using Nordetia.Repository.Models;

    public class PendingDetectionJob
    {
        public NordetiaImage NordetiaImage { get; set; }
        public string JobHandle { get; set; }
        public object State { get; set; }
    }
}
