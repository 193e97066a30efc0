/*
 * Wraps one HttpClient for JSON requests to a single base address. A subclass calls Init once with
 * the address, and the client is built using the subclass's RequestTimeout. Requests then go
 * through SendRequest, which builds the message, sends it and logs a summary, or through
 * SendRequestAndParseResponse, which turns the outcome into an ApiResponseModel instead of
 * throwing. The RaiseApiException overloads turn a failed response into an exception that carries
 * the status code and error text.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using NLog;
using Nordetia.Core.Services.Api;
using Newtonsoft.Json;

namespace Nordetia.NorriNex.Services
{
	public abstract class BaseApi
	{
		private static ILogger logger = LogManager.GetCurrentClassLogger();

		#region Core Endpoints Credentials

		protected const string API_KEY = "YOUR_API_KEY";
		protected const string API_SECRET = "YOUR_API_SECRET";

		#endregion

		/// <summary>
		/// Stays null until Init runs, so every request path depends on Init having been called
		/// first.
		/// </summary>
		protected HttpClient httpClient;
		/// <summary>
		/// Read only once, inside Init, so overriding it to return a different value later has no
		/// effect on an existing client.
		/// </summary>
		protected abstract TimeSpan RequestTimeout { get; }

		protected bool Initialized { get; private set; } = false;
		protected void EnsureInitialized()
		{
			if (!Initialized)
				throw new InvalidOperationException("The service was not initialized!");
		}
		/// <summary>
		/// Runs only once: a later call with a different URL is ignored because Initialized is
		/// already true, so the first address and timeout stay in place.
		/// </summary>
		protected virtual void Init(string apiUrl)
		{
			if (!Initialized)
			{
				logger.Debug("Initialize(url=>{0})", apiUrl);

				httpClient = new HttpClient()
				{
					BaseAddress = new Uri(apiUrl)
				};
				// HttpClient rejects timeout changes once it has started sending requests, so the
				// timeout is set here, before any request can run.
				httpClient.Timeout = RequestTimeout;

				Initialized = true;
			}
		}
		/// <summary>
		/// A null requestContent sends no body and no content headers. Otherwise mediaType replaces
		/// the text/plain type that StringContent sets by default.
		/// </summary>
		protected async Task<HttpResponseMessage> SendRequest(HttpMethod method, string resource, string requestContent, string mediaType = "application/json", string acceptLanguage = null)
		{
			HttpRequestMessage message = new HttpRequestMessage(method, resource);

			message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

			if (acceptLanguage != null)
			{
				message.Headers.Add("Accept-Language", acceptLanguage);
			}

			if (requestContent != null)
			{
				message.Content = new StringContent(requestContent);
				message.Content.Headers.ContentType.MediaType = mediaType;
				message.Content.Headers.ContentType.CharSet = ""; // Tell the RESTHeart Server that we are not using a charset
			}

			// ResponseContentRead buffers the whole body before returning, so later
			// ReadAsStringAsync calls read from memory.
			var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead);

			if(logger.IsDebugEnabled)
			{
				// Long bodies are cut to their first 100 characters. A 250-character body logs
				// characters 0 to 99 followed by " ... ".
				if (requestContent == null)
					logger.Debug("SendRequest(Method=>{0}, resource=>{1}) Completed with status code: {2}", method, resource, response.StatusCode);
				else if(requestContent.Length < 100)
					logger.Debug("SendRequest(Method=>{0}, resource=>{1}, Content='{2}') Completed with status code: {3}", method, resource, requestContent, response.StatusCode);
				else
					logger.Debug("SendRequest(Method=>{0}, resource=>{1}, Content='{2} ... ') Completed with status code: {3}", method, resource, requestContent.Substring(0, 100), response.StatusCode);
			}

			return response;
		}
		/// <summary>
		/// Never throws on transport failures. In that case StatusCode stays 0 and ErrorMessage
		/// holds the exception text, so callers can tell a failed send from an HTTP error.
		/// </summary>
		protected async Task<ApiResponseModel<T>> SendRequestAndParseResponse<T>(HttpMethod method, string resource, string requestContent = null, string mediaType = "application/json", string acceptLanguage = null)
		{
			ApiResponseModel<T> responseModel = new ApiResponseModel<T>() { StatusCode = 0, ErrorMessage = null };

			try
			{
				var responseMessage = await SendRequest(method, resource, requestContent, mediaType, acceptLanguage);
				responseModel.StatusCode = responseMessage.StatusCode;
				// Only 200 is deserialized. Any other code, such as 201 or 204, leaves Body at its
				// default and stores the raw body text as ErrorMessage.
				switch (responseMessage.StatusCode)
				{
					case HttpStatusCode.OK:
						{
							var contentAsString = await responseMessage.Content.ReadAsStringAsync();
							responseModel.Body = JsonConvert.DeserializeObject<T>(contentAsString);
						}
						break;

					default:
						try
						{
							// If reading the error body fails, the failure is logged and
							// ErrorMessage stays null.
							responseModel.ErrorMessage = await responseMessage.Content.ReadAsStringAsync();
						}
						catch (Exception ex)
						{
							logger.Warn(ex, "Unable to read response content..");
						}
						break;
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Error while sending request!");

				responseModel.ErrorMessage = ex.Message;

				// Only one level of inner exception is appended to the message.
				if (ex.InnerException != null)
					responseModel.ErrorMessage += " Inner Exception: " + ex.InnerException.Message;
			}

			return responseModel;
		}

		/// <summary>
		/// Always throws, with the status code and error message on two lines.
		/// </summary>
		protected void RaiseApiException(ApiResponseModel responseModel)
		{
			var message = String.Format("Api Responded with Status Code : {0}\r\n" +
						                          "ErrorMessage: {1}", responseModel.StatusCode, responseModel.ErrorMessage);
			throw new Exception(message);
		}
		protected void RaiseApiException(HttpResponseMessage responseMessage)
		{
			// Reads the body synchronously by waiting on the task, then throws.
			string errorMessage = responseMessage.Content.ReadAsStringAsync().Result;

			var message = String.Format("Api Responded with Status Code : {0}\r\n" +
										  "ErrorMessage: {1}", responseMessage.StatusCode, errorMessage);

			throw new Exception(message);
		}
	}
}
