/*
 * Builds onboarding license and registration requests, serializes them to JSON, sends them as HTTP
 * PUT requests, and maps license response codes to display text. The eval and free license methods
 * fill a request object with an action, a license type, an optional email address and the current
 * install campaign values, then hand it to a private helper. The license-file and
 * registration-code methods repeat the same sending steps inline. Every send follows one order:
 * call Init with the endpoint constant, generate an HMAC header value, replace the Authorization
 * header on httpClient, then send and parse. The parsed body is returned whether or not the call
 * succeeded, and the two GetFailureMessageText overloads turn its ResponseCode into a resource
 * string.
 */
using Nordetia.NorriNex.Services;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using App.Resources2;
using Subscriptions;
using Nordetia.Core.Services.Api.Models;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Services.Api
{
    public class OnboardingApi : BaseApi, IOnboardingApi
    {
        /// <summary>
        /// Set in the constructor from NLog's GetCurrentClassLogger, so its entries are named after
        /// this class. It records trace, debug and warning messages for each request.
        /// </summary>
        Logger _logger;
        /// <summary>
        /// Injected source of the install campaign parameters. CampaignParameters is read again at
        /// the start of every request rather than cached, so each request carries whatever values
        /// the service holds at that moment.
        /// </summary>
        private readonly IAppExecutionParametersService _appExecutionParametersService;

        protected override TimeSpan RequestTimeout
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // override default API timeout inherited from BaseApi class.
                return TimeSpan.FromSeconds(90);
            }
        }

        /// <summary>
        /// Instantiates the OnboardingApi.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OnboardingApi(IAppExecutionParametersService appExecutionParametersService)
        {
            _logger = LogManager.GetCurrentClassLogger();

            _appExecutionParametersService = appExecutionParametersService;
        }

        /// <summary>
        /// Extends the trial license by email.
        /// </summary>
        /// <param name="emailAddress">The email address to extend the trial for.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<EvalLicenseResponse> ExtendTrialLicense(string emailAddress, string subscriptionId)
        {
            _logger.Trace("entering getAnonymousEvaluationLicense");
            InstallCampaignParameters campaignParameters = _appExecutionParametersService.CampaignParameters;
            // An Upgrade action with the Extended type, carrying both the email address and the
            // subscription id. It differs from GetExtendedEvaluationLicense, which sends Issue
            // with no subscription id. The campaign fields use null-conditional access, so if
            // CampaignParameters is null all four are sent as null instead of throwing.
            EvalLicenseRequest licenceFileRequest = new EvalLicenseRequest()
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

            // Shares the eval helper with the other two eval methods, so the authorization, PUT
            // and logging steps are identical for all three.
            EvalLicenseResponse eval = await PutEvalLicenseRequest(licenceFileRequest);

            return eval;
        }


        /// <summary>
        /// Issues an eval license for the device.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<EvalLicenseResponse> GetAnonymousEvaluationLicense()
        {
            _logger.Trace("entering getAnonymousEvaluationLicense");
            InstallCampaignParameters campaignParameters = _appExecutionParametersService.CampaignParameters;
            // The anonymous request is the only eval variant with no email address: Issue plus
            // Standard, with only the campaign values to go with it.
            EvalLicenseRequest licenceFileRequest = new EvalLicenseRequest()
            {
                Action = EvalLicenseAction.Issue,
                LicenseType = EvalLicenseRequestType.Standard,
                Campaign = campaignParameters?.Campaign,
                CampaignSource = campaignParameters?.Source,
                CampaignPubId = campaignParameters?.PubId,
                CampaignTemplateId = campaignParameters?.TemplateId
            };

            EvalLicenseResponse eval = await PutEvalLicenseRequest(licenceFileRequest);

            return eval;
        }

        /// <summary>
        /// Retrieves an extended eval license from CASPER.
        /// </summary>
        /// <param name="emailAddress">The email address to issue the license for.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<EvalLicenseResponse> GetExtendedEvaluationLicense(string emailAddress)
        {
            _logger.Trace("entering getExtendedEvaluationLicense with email: {0}", emailAddress);
            InstallCampaignParameters campaignParameters = _appExecutionParametersService.CampaignParameters;
            // Issue plus Extended with the email address. The license type is what separates this
            // request from the anonymous one.
            EvalLicenseRequest licenceFileRequest = new EvalLicenseRequest()
            {
                Action = EvalLicenseAction.Issue,
                LicenseType = EvalLicenseRequestType.Extended,
                EmailAddress = emailAddress,
                Campaign = campaignParameters?.Campaign,
                CampaignSource = campaignParameters?.Source,
                CampaignPubId = campaignParameters?.PubId,
                CampaignTemplateId = campaignParameters?.TemplateId
            };

            EvalLicenseResponse eval = await PutEvalLicenseRequest(licenceFileRequest);

            return eval;
        }

        /// <summary>
        /// Retrieves a free license from CASPER.
        /// </summary>
        /// <param name="emailAddress">The email address to issue the license for.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<FreeLicenseResponse> GetFreeLicense(string emailAddress)
        {
            _logger.Trace("entering getFreeLicense with email: {0}", emailAddress);
            InstallCampaignParameters campaignParameters = _appExecutionParametersService.CampaignParameters;
            // Uses the free request types (FreeLicenseAction.Issue, FreeLicenseRequestType.Free),
            // so the separate free helper and the free overload of GetFailureMessageText handle
            // it.
            FreeLicenseRequest licenceFileRequest = new FreeLicenseRequest()
            {
                Action = FreeLicenseAction.Issue,
                LicenseType = FreeLicenseRequestType.Free,
                EmailAddress = emailAddress,
                Campaign = campaignParameters?.Campaign,
                CampaignSource = campaignParameters?.Source,
                CampaignPubId = campaignParameters?.PubId,
                CampaignTemplateId = campaignParameters?.TemplateId
            };

            FreeLicenseResponse free = await PutFreeLicenseRequest(licenceFileRequest);

            return free;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<EvalLicenseResponse> PutEvalLicenseRequest(EvalLicenseRequest licenceFileRequest)
        {
            // Init is called with the same endpoint constant that is later passed to
            // SendRequestAndParseResponse, and it runs before the Authorization header is set.
            Init(C.OnboardingApi_PostEvalLicenseRequest_Method);
            // The HMAC header value is generated on each call from the two constants passed in,
            // rather than computed once and stored.
            string authHeader = Cryptography.GenerateHMACAuthHeaderValue(C.HmacSecretKey, C.HmacPrimaryKey);
            // String.Format places the primary key constant and the generated value into the
            // format constant, and the result is paired with the scheme constant. Assigning
            // DefaultRequestHeaders.Authorization replaces any value left by an earlier call. It
            // also applies to every later request sent through the same client until the next
            // assignment.
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(C.AuthorizationScheme, String.Format(C.Onboarding_PrimarySubscriptionKey, C.HmacPrimaryKey, authHeader));
            // The request is serialized with Newtonsoft's default settings and sent as a PUT body
            // with the JSON media type constant. The generic argument chooses the type that the
            // response body is parsed into.
            var licenseResponse = await SendRequestAndParseResponse<EvalLicenseResponse>(HttpMethod.Put, C.OnboardingApi_PostEvalLicenseRequest_Method, JsonConvert.SerializeObject(licenceFileRequest), C.JsonMediaType);
            // On success, the server's Message is appended to a debug log line. On failure, only a
            // fixed warning is logged, without the status code.
            if (licenseResponse.Success)
            {
                _logger.Debug(C.OnboardingApi_PostEvalLicenseRequest_ResponseMessage + licenseResponse.Body.Message);
            }
            else
            {
                _logger.Warn(C.OnboardingApi_PostEvalLicenseRequest_Failed_StatusCodeMessage);
            }
            // The body is returned on both branches, so a failed call reaches the caller as a
            // response object instead of taking a separate return path. Callers must check its
            // content, for example with GetFailureMessageText.
            return licenseResponse.Body;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<FreeLicenseResponse> PutFreeLicenseRequest(FreeLicenseRequest licenceFileRequest)
        {
            // Mirrors the eval helper step for step. It differs only in the endpoint and message
            // constants and in the request and response types.
            Init(C.OnboardingApi_PostFreeLicenseRequest_Method);
            string authHeader = Cryptography.GenerateHMACAuthHeaderValue(C.HmacSecretKey, C.HmacPrimaryKey);
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(C.AuthorizationScheme, String.Format(C.Onboarding_PrimarySubscriptionKey, C.HmacPrimaryKey, authHeader));
            var licenseResponse = await SendRequestAndParseResponse<FreeLicenseResponse>(HttpMethod.Put, C.OnboardingApi_PostFreeLicenseRequest_Method, JsonConvert.SerializeObject(licenceFileRequest), C.JsonMediaType);
            if (licenseResponse.Success)
            {
                _logger.Debug(C.OnboardingApi_PostFreeLicenseRequest_ResponseMessage + licenseResponse.Body.Message);
            }
            else
            {
                // Unlike the other failure branches in this class, this warning formats the
                // response's StatusCode into its message.
                _logger.Warn(string.Format(C.OnboardingApi_PostFreeLicenseRequest_Failed_StatusCodeMessage, licenseResponse.StatusCode));
            }
            return licenseResponse.Body;
        }

        /// <summary>
        /// Gets a license file for the given email address and registration code pair.  
        /// </summary>
        /// <param name="emailAddress">the email address to get a license for.</param>
        /// <param name="registrationCode">the registration code corresponding to the provided email address.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<LicenseFileResponse> GetLicenseFile(string emailAddress, string registrationCode)
        {
            // The whole campaign parameters object goes to the LicenseFileRequest constructor
            // instead of being copied field by field as the eval and free requests do.
            LicenseFileRequest licenceFileRequest = new LicenseFileRequest(emailAddress, registrationCode, _appExecutionParametersService.CampaignParameters);

            // GetLicenseFile and GetUpdatedLicenseFile use the same endpoint constant and the same
            // response type. The two differ only in the serialized payload.
            Init(C.OnboardingApi_PostLicenseFileRequest_Method);

            string authHeader = Cryptography.GenerateHMACAuthHeaderValue(C.HmacSecretKey, C.HmacPrimaryKey);
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(C.AuthorizationScheme, String.Format(C.Onboarding_PrimarySubscriptionKey, C.HmacPrimaryKey, authHeader));
            var licenseResponse = await SendRequestAndParseResponse<LicenseFileResponse>(HttpMethod.Put, C.OnboardingApi_PostLicenseFileRequest_Method, JsonConvert.SerializeObject(licenceFileRequest), C.JsonMediaType);
            if (licenseResponse.Success)
            {
                _logger.Debug(C.OnboardingApi_PostLicenseFileRequest_ResponseMessage + licenseResponse.Body.Message);
            }
            else
            {
                _logger.Warn(C.OnboardingApi_PostLicenseFileRequest_Failed_StatusCodeMessage);
            }
            return licenseResponse.Body;
        }

        /// <summary>
        /// Gets an updated license file for the given email address and subscription id.  
        /// </summary>
        /// <param name="emailAddress">the email address to get a license for.</param>
        /// <param name="subscriptionId">the subscription id corresponding to the provided email address.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<LicenseFileResponse> GetUpdatedLicenseFile(string emailAddress, string subscriptionId)
        {
            // The payload carries only the email address and subscription id. Unlike
            // GetLicenseFile, no registration code or campaign values are sent.
            EmailSubscription licenceFileRequest = new EmailSubscription(emailAddress, subscriptionId);

            Init(C.OnboardingApi_PostLicenseFileRequest_Method);

            string authHeader = Cryptography.GenerateHMACAuthHeaderValue(C.HmacSecretKey, C.HmacPrimaryKey);
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(C.AuthorizationScheme, String.Format(C.Onboarding_PrimarySubscriptionKey, C.HmacPrimaryKey, authHeader));
            var licenseResponse = await SendRequestAndParseResponse<LicenseFileResponse>(HttpMethod.Put, C.OnboardingApi_PostLicenseFileRequest_Method, JsonConvert.SerializeObject(licenceFileRequest), C.JsonMediaType);
            if (licenseResponse.Success)
            {
                _logger.Debug(C.OnboardingApi_PostLicenseFileRequest_ResponseMessage + licenseResponse.Body.Message);
            }
            else
            {
                _logger.Warn(C.OnboardingApi_PostLicenseFileRequest_Failed_StatusCodeMessage);
            }
            return licenseResponse.Body;
        }

        /// <summary>
        /// Sends a registration code to a member's email address via onboardMember call to CASPER
        /// </summary>
        /// <param name="firstName">the first name of the individual to receive the registration code.</param>
        /// <param name="lastName">the last name of the individual to receive the registration code.</param>
        /// <param name="emailAddress">the email address to send the registration code to.</param>
        /// <param name="whereDidYouHear">how the member heard about the product.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<RegistrationCodeResponse> SendRegistrationCode(string firstName, string lastName, string emailAddress, string whereDidYouHear)
        {
            // The registration request carries the member's names, email address and
            // where-did-you-hear answer, and no campaign values.
            var onboardingRequest = new RegistrationCodeRequest(firstName, lastName, emailAddress, whereDidYouHear);

            // This request's endpoint constant is named for onboardMember, while its log messages
            // below use the RegistrationCode constants.
            Init(C.OnboardingApi_PostOnboardMemberRequest_Method);

            string authHeader = Cryptography.GenerateHMACAuthHeaderValue(C.HmacSecretKey, C.HmacPrimaryKey);
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(C.AuthorizationScheme, String.Format(C.Onboarding_PrimarySubscriptionKey, C.HmacPrimaryKey, authHeader));
            var registrationCodeResponse = await SendRequestAndParseResponse<RegistrationCodeResponse>(HttpMethod.Put, C.OnboardingApi_PostOnboardMemberRequest_Method, JsonConvert.SerializeObject(onboardingRequest), C.JsonMediaType);
            if (registrationCodeResponse.Success)
            {
                _logger.Debug(C.OnboardingApi_PostRegistrationCodeRequest_ResponseMessage + registrationCodeResponse.Body.Message);
            }
            else
            {
                _logger.Warn(C.OnboardingApi_PostRegistrationCodeRequest_Failed_StatusCodeMessage);
            }
            return registrationCodeResponse.Body;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFailureMessageText(EvalLicenseResponse evalLicenseResponse)
        {
            // A null response yields an empty string instead of a message, so callers can pass the
            // helper results straight in without a null check.
            if (evalLicenseResponse == null)
            {
                return String.Empty;
            }

            // Code 100 maps to the success text even though the method name says failure. For
            // example, ResponseCode 102 returns the already-extended text, while any value outside
            // 100 to 103, such as 0 or 500, returns the general eval failure text.
            switch (evalLicenseResponse.ResponseCode)
            {
                case 100:
                    return StringResources.OnboardingApi_Eval_Success;

                case 101:
                    return StringResources.OnboardingApi_Eval_Already_Issued;

                case 102:
                    return StringResources.OnboardingApi_Eval_Already_Extended;

                case 103:
                    return StringResources.OnboardingApi_Eval_CannotFindUser;

                default:
                    return StringResources.OnboardingApi_Eval_Failure;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFailureMessageText(FreeLicenseResponse freeLicenseResponse)
        {
            // Same null rule as the eval overload: a null response gives an empty string.
            if (freeLicenseResponse == null)
            {
                return String.Empty;
            }

            // Only 100 to 102 are recognized here. Code 102 means an active subscription rather
            // than an already extended license, and 103, which the eval overload maps to the
            // user-not-found text, falls to the general free failure text.
            switch (freeLicenseResponse.ResponseCode)
            {
                case 100:
                    return StringResources.OnboardingApi_Free_Success;

                case 101:
                    return StringResources.OnboardingApi_Free_Already_Issued;

                case 102:
                    return StringResources.OnboardingApi_Free_Active_Subscription;

                default:
                    return StringResources.OnboardingApi_Free_Failure;
            }
        }
    }
}
