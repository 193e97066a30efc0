/*
 * Requests evaluation, free and registered license files, and registration codes, from the
 * licensing service over HTTP. Each public request method builds a request model, usually adding
 * the install campaign values from the execution parameters service. It then calls Init, sets an
 * HMAC Authorization header on the shared httpClient, and sends the model as a JSON PUT through
 * BaseApi's SendRequestAndParseResponse. The outcome is logged and the response body is returned
 * on success and failure alike. GetFailureMessageText then turns an evaluation or free response
 * code into a UI string.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using NLog;
using Nordetia.NorriNex.Services;
using Nordetia.Core.Services.Api.Models;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Init, httpClient, API_KEY, API_SECRET and SendRequestAndParseResponse all come from BaseApi;
    /// this class adds the endpoint-specific request models and logging.
    /// </summary>
    public class OnboardingApi : BaseApi, IOnboardingApi
    {
        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read again on every license request, so campaign values reflect the service's current
        /// state. The ?. accesses below mean a null CampaignParameters leaves all four campaign
        /// fields null instead of throwing.
        /// </summary>
        private readonly IAppExecutionParametersService appExecutionParametersService;

        /// <summary>
        /// Overrides BaseApi's timeout so each licensing call may run for up to 90 seconds.
        /// </summary>
        protected override TimeSpan RequestTimeout => TimeSpan.FromSeconds(90);

        public OnboardingApi(IAppExecutionParametersService appExecutionParametersService)
        {
            this.appExecutionParametersService = appExecutionParametersService;
        }
        /// <summary>
        /// Sends Action Upgrade with LicenseType Extended, plus email and subscription id, to the
        /// same eval endpoint as the issue calls. Its response can therefore go through the
        /// EvalLicenseResponse overload of GetFailureMessageText.
        /// </summary>
        public async Task<EvalLicenseResponse> ExtendTrialLicense(string emailAddress, string subscriptionId)
        {
            logger.Trace("GetAnonymousEvaluationLicense()");
            //Email address, subscriptionID and upgrade to extended
            InstallCampaignParameters campaignParameters = appExecutionParametersService.CampaignParameters;
            var licenceFileRequest = new EvalLicenseRequest()
            {
                Action = EvalLicenseAction.Upgrade,
                LicenseType = EvalLicenseRequestType.Extended,
                EmailAddress = emailAddress,
                SubscriptionId = subscriptionId,
                Campaign = campaignParameters?.Campaign,
                CampaignSource = campaignParameters?.Source,
                CampaignPubId = campaignParameters?.PubId,
                CampaignTemplateId = campaignParameters?.TemplateId
            };

            EvalLicenseResponse responsePayload = await ExecuteEvalLicenseRequest(licenceFileRequest);

            return responsePayload;
        }
        /// <summary>
        /// Action Issue with LicenseType Standard and no email or subscription id, so the request
        /// carries only the campaign values and identifies no user.
        /// </summary>
        public async Task<EvalLicenseResponse> GetAnonymousEvaluationLicense()
        {
            logger.Trace("GetAnonymousEvaluationLicense()");

            InstallCampaignParameters campaignParameters = appExecutionParametersService.CampaignParameters;
            var licenceFileRequest = new EvalLicenseRequest()
            {
                Action = EvalLicenseAction.Issue,
                LicenseType = EvalLicenseRequestType.Standard,
                Campaign = campaignParameters?.Campaign,
                CampaignSource = campaignParameters?.Source,
                CampaignPubId = campaignParameters?.PubId,
                CampaignTemplateId = campaignParameters?.TemplateId
            };

            EvalLicenseResponse responsePayload = await ExecuteEvalLicenseRequest(licenceFileRequest);

            return responsePayload;
        }

        /// <summary>
        /// Same Issue action as the anonymous call but with LicenseType Extended and the user's
        /// email. The Action/LicenseType pair is what tells the three eval requests apart at the
        /// one endpoint.
        /// </summary>
        public async Task<EvalLicenseResponse> GetExtendedEvaluationLicense(string emailAddress)
        {
            logger.Trace("GetExtendedEvaluationLicense( '{0}' )", emailAddress);
            //Email address and download extended
            InstallCampaignParameters campaignParameters = appExecutionParametersService.CampaignParameters;
            var licenceFileRequest = new EvalLicenseRequest()
            {
                Action = EvalLicenseAction.Issue,
                LicenseType = EvalLicenseRequestType.Extended,
                EmailAddress = emailAddress,
                Campaign = campaignParameters?.Campaign,
                CampaignSource = campaignParameters?.Source,
                CampaignPubId = campaignParameters?.PubId,
                CampaignTemplateId = campaignParameters?.TemplateId
            };

            EvalLicenseResponse responsePayload = await ExecuteEvalLicenseRequest(licenceFileRequest);

            return responsePayload;
        }

        /// <summary>
        /// Free-tier counterpart built on FreeLicenseRequest and a separate endpoint. Its codes are
        /// read with the FreeLicenseResponse overload of GetFailureMessageText.
        /// </summary>
        public async Task<FreeLicenseResponse> GetFreeLicense(string emailAddress)
        {
            logger.Trace("GetFreeLicense( '{0}' )", emailAddress);
            InstallCampaignParameters campaignParameters = appExecutionParametersService.CampaignParameters;
            var licenceFileRequest = new FreeLicenseRequest()
            {
                Action = FreeLicenseAction.Issue,
                LicenseType = FreeLicenseRequestType.Free,
                EmailAddress = emailAddress,
                Campaign = campaignParameters?.Campaign,
                CampaignSource = campaignParameters?.Source,
                CampaignPubId = campaignParameters?.PubId,
                CampaignTemplateId = campaignParameters?.TemplateId
            };

            FreeLicenseResponse responsePayload = await ExecuteFreeLicenseRequest(licenceFileRequest);

            return responsePayload;
        }

        /// <summary>
        /// Shared sender for the three eval methods. The HMAC here signs API_KEY alone, whereas
        /// SupportTicketApi and UpdateApi append the subscription id to the signed key.
        /// </summary>
        private async Task<EvalLicenseResponse> ExecuteEvalLicenseRequest(EvalLicenseRequest licenceFileRequest)
        {
            const string url = "https://tus-api.vendor.example/tus/getEvalLicense";
            Init(url);

            string authHeaderValue = Cryptography.GenerateHMACAuthHeaderValue(API_SECRET, API_KEY);
            // Authorization lives on DefaultRequestHeaders and stays on the shared client for
            // later requests. That is why every method assigns it again right after Init instead
            // of relying on an earlier value.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("amx", string.Format("{0}:{1}", API_KEY, authHeaderValue));

            // PUT with the model serialized by Json.NET. The parsed ApiResponseModel supplies
            // Success, StatusCode, ErrorMessage and the typed Body used below.
            ApiResponseModel<EvalLicenseResponse> response = await SendRequestAndParseResponse<EvalLicenseResponse>(HttpMethod.Put, url, JsonConvert.SerializeObject(licenceFileRequest), "application/json");

            if (response.Success)
            {
                logger.Debug("Eval License Response message: " + response.Body.Message);
            }
            else
            {
                logger.Warn(
                    "Request Anonymous Evaluation License was not successful. StatusCode={0} Error={1}",
                    response.StatusCode,
                    response.ErrorMessage);
            }

            // Body is returned from both branches, so callers decide the outcome from the returned
            // body, for example through GetFailureMessageText.
            return response.Body;
        }

        /// <summary>
        /// Same steps as ExecuteEvalLicenseRequest but for the free endpoint. Its warning logs only
        /// the status code, not ErrorMessage.
        /// </summary>
        private async Task<FreeLicenseResponse> ExecuteFreeLicenseRequest(FreeLicenseRequest licenceFileRequest)
        {
            const string url = "https://tus-api.vendor.example/tus/getFreeLicense";
            Init(url);

            string authHeaderValue = Cryptography.GenerateHMACAuthHeaderValue(API_SECRET, API_KEY);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("amx", string.Format("{0}:{1}", API_KEY, authHeaderValue));


            ApiResponseModel<FreeLicenseResponse> response = await SendRequestAndParseResponse<FreeLicenseResponse>(HttpMethod.Put, url, JsonConvert.SerializeObject(licenceFileRequest), "application/json");

            if (response.Success)
            {
                logger.Debug("FREE License Response message: " + response.Body.Message);
            }
            else
            {
                logger.Warn($"FREE License Request was not successful - {response.StatusCode}");
            }

            return response.Body;
        }

        /// <summary>
        /// Exchanges an email and registration code for a license file. LicenseFileRequest's
        /// constructor takes the campaign parameters object whole instead of having its fields
        /// copied here.
        /// </summary>
        public async Task<LicenseFileResponse> GetLicenseFile(string emailAddress, string registrationCode)
        {
            var licenseFileRequest = new LicenseFileRequest(emailAddress, registrationCode, appExecutionParametersService.CampaignParameters);

            string url = "https://tus-api.vendor.example/tus/getLicenseFile";
            Init(url);

            string authHeaderValue = Cryptography.GenerateHMACAuthHeaderValue(API_SECRET, API_KEY);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("amx", string.Format("{0}:{1}", API_KEY, authHeaderValue));

            ApiResponseModel<LicenseFileResponse> response = await SendRequestAndParseResponse<LicenseFileResponse>(HttpMethod.Put, url, JsonConvert.SerializeObject(licenseFileRequest), "application/json");

            if (response.Success)
            {
                logger.Debug("Get License File message: " + response.Body.Message);
            }
            else
            {
                logger.Warn(
                    "Get license file request was not successful. StatusCode={0} Error={1}",
                    response.StatusCode,
                    response.ErrorMessage);
            }

            return response.Body;
        }

        /// <summary>
        /// Fetches a license file by email and subscription id. Unlike the other license requests,
        /// no campaign parameters go into this request.
        /// </summary>
        public async Task<LicenseFileResponse> GetUpdatedLicenseFile(string emailAddress, string subscriptionId)
        {
            var licenseFileRequest = new UpdatedLicenseFileRequest(emailAddress, subscriptionId);

            string url = "https://tus-api.vendor.example/tus/getUpdatedLicenseFile";
            Init(url);

            string authHeaderValue = Cryptography.GenerateHMACAuthHeaderValue(API_SECRET, API_KEY);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("amx", string.Format("{0}:{1}", API_KEY, authHeaderValue));

            ApiResponseModel<LicenseFileResponse> response = await SendRequestAndParseResponse<LicenseFileResponse>(HttpMethod.Put, url, JsonConvert.SerializeObject(licenseFileRequest), "application/json");

            if (response.Success)
            {
                logger.Debug("Get License File message: " + response.Body.Message);
            }
            else
            {
                logger.Warn("Get license file request was not successful");
            }

            return response.Body;
        }

        /// <summary>
        /// Sends the person's name, email and where-did-you-hear answer to the registration-code
        /// endpoint, with the same key-only HMAC header as the license calls.
        /// </summary>
        public async Task<RegistrationCodeResponse> SendRegistrationCode(string firstName, string lastName, string emailAddress, string whereDidYouHear)
        {
            var registrationCodeRequest = new RegistrationCodeRequest(firstName, lastName, emailAddress, whereDidYouHear);

            string url = "https://tus-api.vendor.example/tus/sendRegistrationCode";
            Init(url);

            string authHeaderValue = Cryptography.GenerateHMACAuthHeaderValue(API_SECRET, API_KEY);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("amx", string.Format("{0}:{1}", API_KEY, authHeaderValue));

            ApiResponseModel<RegistrationCodeResponse> response = await SendRequestAndParseResponse<RegistrationCodeResponse>(HttpMethod.Put, url, JsonConvert.SerializeObject(registrationCodeRequest), "application/json");

            if (response.Success)
            {
                logger.Debug("Registration message: " + response.Body.Message);
            }
            else
            {
                logger.Warn("Send Registration Code request was not successful");
            }

            return response.Body;
        }

        /// <summary>
        /// Get a message to be displayed in the UI given a particular Evaluation License Response
        /// </summary>
        /// <param name="evalLicenseResponse"></param>
        /// <returns></returns>
        public string GetFailureMessageText(EvalLicenseResponse evalLicenseResponse)
        {
            // A null response gives an empty string. Every non-null response gets some text,
            // because the default branch covers all other codes.
            if (evalLicenseResponse == null) return string.Empty;

            switch (evalLicenseResponse.ResponseCode)
            {
                // Code 100 returns the success string, so the result of this method is not always
                // an error text.
                case 100:
                    return Resources.Strings.OnboardingApi_Eval_Success;
                case 101:
                    return Resources.Strings.OnboardingApi_Eval_Already_Issued;
                case 102:
                    return Resources.Strings.OnboardingApi_Eval_Already_Extended;
                case 103:
                    return Resources.Strings.OnboardingApi_Eval_CannotFindUser;
                // Any code outside 100–103, for example 0 or 500, falls through to the generic
                // eval failure text.
                default:
                    return Resources.Strings.OnboardingApi_Eval_Failure;
            }
        }

        /// <summary>
        /// Get a message to be displayed in the UI given a particular Free License Response
        /// </summary>
        /// <param name="freeLicenseResponse"></param>
        /// <returns></returns>
        public string GetFailureMessageText(FreeLicenseResponse freeLicenseResponse)
        {
            // Same contract as the eval overload, but only codes 100–102 have their own text here.
            if (freeLicenseResponse == null) return string.Empty;

            switch (freeLicenseResponse.ResponseCode)
            {
                case 100:
                    return Resources.Strings.OnboardingApi_Free_Success;
                case 101:
                    return Resources.Strings.OnboardingApi_Free_Already_Issued;
                // In this overload 102 selects the active-subscription text, while in the eval
                // overload 102 selects already-extended. The same number means different things
                // for the two response types.
                case 102:
                    return Resources.Strings.OnboardingApi_Free_Active_Subscription;
                default:
                    return Resources.Strings.OnboardingApi_Free_Failure;
            }
        }
    }
}
