/*
 * GET URL builder for the latest client version endpoint. BuildUrl adds nothing, so the encoded
 * URL is the base address followed by '?'.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class TusCheckForClientUpdateRequest : HttpGetRequestBuilderBase
    {
        private const string URI = "https://installs.vendor-backend.example/tus/latestClientVersion";

        public TusCheckForClientUpdateRequest() : base( URI )
        {
        }

        protected override void BuildUrl()
        {
        }
    }
}
