/*
 * Integer result codes for free license requests, where 100 is success; no constant here has the
 * value 103.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api.Models
{
    public static class FreeLicenseResponseCodes
    {
        public const int FREE_LICENSE_SUCCESS = 100;
        public const int FREE_LICENSE_ISSUE_ALREADY_ISSUED = 101;
        public const int FREE_LICENSE_ISSUE_ACTIVE_SUBSCRIPTION = 102;
        public const int FREE_LICENSE_INVALID_EMAIL = 104;
    }
}
