/*
 * Declares the onboarding calls that obtain evaluation, extended, free and trial-extension
 * licenses, or fetch license files, all asynchronously. It also has helpers that turn a failed
 * evaluation or free-license response into message text. Requests are keyed by an email address,
 * plus a subscription id or registration code where an existing license is extended or a file is
 * fetched.
 */
using System.Threading.Tasks;
using System.Net.Http;
using System;
using Nordetia.Core.Services.Entities;
using System.Security.Cryptography.X509Certificates;
using Nordetia.Repository.Models;
using Newtonsoft.Json;
using Nordetia.Core.Services.Api.Models;

namespace Nordetia.Core.Services.Api
{
    public interface IOnboardingApi
    {
        /// <summary>
        /// The Obsolete attribute makes every call site compile with a warning, so new code should
        /// not depend on this method.
        /// </summary>
        [Obsolete("This method should no longer be used. Issue an anonymous license instead")]
        Task<RegistrationCodeResponse> SendRegistrationCode(string firstName, string lastName, string emailAddress, string whereDidYouHear);
        Task<EvalLicenseResponse> GetAnonymousEvaluationLicense();
        Task<EvalLicenseResponse> GetExtendedEvaluationLicense(string emailAddress);
        Task<FreeLicenseResponse> GetFreeLicense(string emailAddress);
        Task<EvalLicenseResponse> ExtendTrialLicense(string emailAddress, string subscriptionId);
        /// <summary>
        /// The nullable return type means callers must check for a null LicenseFileResponse before
        /// using it.
        /// </summary>
        Task<LicenseFileResponse?> GetLicenseFile(string emailAddress, string registrationCode);
        Task<LicenseFileResponse?> GetUpdatedLicenseFile(string emailAddress, string subscriptionId);
        /// <summary>
        /// Overloaded for EvalLicenseResponse and FreeLicenseResponse; the free-license overload
        /// still names its parameter evalLicenseResponse.
        /// </summary>
        string GetFailureMessageText(EvalLicenseResponse evalLicenseResponse);
        string GetFailureMessageText(FreeLicenseResponse evalLicenseResponse);
    }
}
