using Newtonsoft.Json;
using System.Net;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Base model class for all requests
    /// </summary>
    public class ApiResponseModel
    {
        public HttpStatusCode StatusCode { get; set; }

		public string ErrorMessage { get; set; }

		/// <summary>
		/// Only 200 counts; 201, 204 and other 2xx statuses report false.
		/// </summary>
		public bool Success => StatusCode == HttpStatusCode.OK;
	}

	/// <summary>
	/// Wrapper class for all API responses
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class ApiResponseModel<T> : ApiResponseModel
	{
		/// <summary>
		/// Payload typed per endpoint; read it after checking Success.
		/// </summary>
		public T Body { get; set; }
	}
}
