/*
 * Integer result codes for evaluation license requests, where 100 is success and each other value
 * names a specific refusal.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api.Models
{
    public static class EvalLicenseResponseCodes
    {
        public const int EVAL_LICENSE_SUCCESS = 100;
        public const int EVAL_LICENSE_ISSUE_ALREADY_ISSUED = 101;
        public const int EVAL_LICENSE_EXT_ALREADY_ISSUED = 102;
        public const int EVAL_LICENSE_EXT_INVALID_SUBSCRIPTION = 103;
    }
}
