/*
 * Carries an HTTP status, an error message and, in the generic form, a typed body.
 */
namespace Nordetia.Core.Services.Api
{
    using System.Net;

    public class ApiResponseModel
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Only status 200 counts as success; other 2xx codes count as failure.
        /// </summary>
        public bool Success => StatusCode == HttpStatusCode.OK;
    }

    public class ApiResponseModel<T> : ApiResponseModel
    {
        public T Body { get; set; }
    }
}
