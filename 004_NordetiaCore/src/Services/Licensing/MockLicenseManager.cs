/*
 * Stands in for the license manager in development builds. It reports a full license with the
 * largest possible expiry date unless mock_license_params.json in the local data folder overrides
 * its fields, and its load and replace calls do nothing. The people-count constraint state lives
 * in private fields. UpdatePeopleCountConstraint refreshes the identified-people count from the
 * people service, sorts it into a warning band for the current license type and publishes the
 * result through the messenger. The checks used to disable buttons recompute from the license type
 * and the current counts each time they are called.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Nordetia.Core.Collections;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.Core.Resources;
using MvvmCross.Plugin.Messenger;

namespace Nordetia.Core.Services.Licensing
{
    public class MockLicenseManager : ILicenseManagerService
    {
        /// <summary>
        /// Used only to build the path that GetLicenseFilePath returns; nothing here reads or
        /// writes a file by this name.
        /// </summary>
        private const string LICENSE_FILE_NAME = "nordetia.lic";

        private readonly IPlatformServices platformServices;
        private ObservableImmutableDictionary<long, TrackedPerson> people = new ObservableImmutableDictionary<long, TrackedPerson>();
        private IPeopleService peopleService;
        private readonly IMvxMessenger mvxMessenger;

        /// <summary>
        /// Null means no expiry: IsLicenseExpired then returns false and GetDaysUntilExpiry returns
        /// -1.
        /// </summary>
        private DateTime? expiryDate;
        private string licenseeEmail;
        private LicenseType licenseType;
        private bool isValidLicenseAvailable;
        private bool isExtendedEvaluationLicense;

        /// <summary>
        /// Generated once per instance and returned unchanged by GetSubscriptionId.
        /// </summary>
        private string subscriptionId = Guid.NewGuid().ToString();

        //---------------------------------------------------------------------
        // States
        //---------------------------------------------------------------------
        private bool hasPeopleCountConstraint = false;
        /// <summary>
        /// This snapshot is written by CheckIdPeopleLimit after each count refresh and published as
        /// is by UpdatePeopleCountConstraintStatus.
        /// </summary>
        private bool isPCCWarningMsgOn = false;
        private bool isPCCLimitReached = false;
        private int warningMaxPCCReachedVisibility = 0;
        private int amountOfIdPeople = 0;
        /// <summary>
        /// Set only from outside through PeopleInCache and added to amountOfIdPeople in the limit
        /// checks.
        /// </summary>
        private uint peopleInCache = 0;
        
        /// <summary>
        /// Holds the result of the last MaxPCCReached call. Published messages include it, so it is
        /// only as current as that call.
        /// </summary>
        private bool maxPCCReached = false;
        
        private bool cancelledLicense = false;

        /// <summary>
        /// Both flags start true and are overwritten on each call of their methods; only the
        /// returned values are used.
        /// </summary>
        private bool hasPeopleCountConstraintAndOnTheLimit = true;
        private bool hasNotPeopleCountConstraintOrIsOnTheLimit = true;
        

        /// <summary>
        /// The defaults are set first and MockLicenseLoader may then overwrite them from the
        /// parameters file, so file values win. UpdateLicenseType keeps hasPeopleCountConstraint
        /// matching the default Full type, which makes it false.
        /// </summary>
        public MockLicenseManager(IPlatformServices platformServices, IPeopleService peopleService, IMvxMessenger mvxMessenger)
        {
            this.platformServices = platformServices;
            this.peopleService = peopleService;
            LicenseId = "89eb5f3b-3c9a-4655-9541-cfb242b9a657 (Fake)";
            expiryDate = DateTime.MaxValue;
            licenseeEmail = "licensee@mail.example";
            licenseType = LicenseType.Full;
            isExtendedEvaluationLicense = false;
            isValidLicenseAvailable = true;
            UpdateLicenseType(licenseType);
            this.mvxMessenger = mvxMessenger;
            PeopleCountConstraintUpdateMessage temp = 
                new PeopleCountConstraintUpdateMessage(
                this, 
                0, 
                false,
                false,
                0,
                0,
                false);

            // The loader runs last so that its values replace the defaults; if the file is absent
            // the defaults stay.
            var mockLicenseLoader = new MockLicenseLoader();
            mockLicenseLoader.InitializeMockLicenseParameters(platformServices, this);        
        }

        //------------------------------------------------------------
        // Fake the internal state for mocking in development builds
        //------------------------------------------------------------

		public void UpdateExpiryDate(DateTime? expiryDate)
        {
            this.expiryDate = expiryDate;
        }

        public void UpdateLicenseeEmail(string licenseeEmail)
        {
            this.licenseeEmail = licenseeEmail;
        }

        public void UpdateLicenseType(LicenseType licenseType)
        {
            this.licenseType = licenseType;

            // Lite, Evaluation and Free carry the people-count constraint; Full and any other type
            // do not. Setting the type through this method keeps the flag in step with the type.
            if (licenseType == LicenseType.Lite || licenseType == LicenseType.Evaluation || licenseType == LicenseType.Free)
                hasPeopleCountConstraint = true;
            else
                hasPeopleCountConstraint = false;

        }

        public void UpdateIsValidLicenseAvailable(bool isValidLicenseAvailable)
        {
            this.isValidLicenseAvailable = isValidLicenseAvailable;
        }

        public void UpdateIsExtendedEvaluationLicense(bool isExtendedEvaluationLicense)
        {
            this.isExtendedEvaluationLicense = isExtendedEvaluationLicense;
        }


        //-------------------------------------------------------
        // ILicenseManagerProxy implementation
        //-------------------------------------------------------

        public string LicenseId { get; set; }

        public DateTime? GetLicenseExpiryDate()
        {
            return this.expiryDate; 
        }

        public string GetLicenseeEmail()
        {
            return this.licenseeEmail;
        }

        public LicenseType GetLicenseType()
        {
            return this.licenseType;
        }

        public bool IsValidLicenseAvailable()
        {
            return this.isValidLicenseAvailable;
        }

        public bool IsExtendedEvaluationLicense()
        {
            return this.isExtendedEvaluationLicense;
        }

        /// <summary>
        /// Because every load and replace call does nothing, LicensingUtils.LoadAndVerifyLicense
        /// run against this class only reflects the state set at construction.
        /// </summary>
        public void LoadLicense()
        {
            //nop; 
        }

        public string GetLicenseFilePath()
        {
            return Path.Combine(platformServices.LocalDataFolder, LICENSE_FILE_NAME);
        }

        public void ReplaceLicense(string newLicenseFilePath)
        {
            //nop; 
        }

        public void ReplaceLicense(byte[] newLicenseContent)
        {
            //nop; 
        }

        public void LoadLicense(string filePath)
        {
            //nop; 
        }

        public void LoadLicense(byte[] fileContent)
        {
            //nop; 
        }

        public bool IsFeatureSupported(SupportedFeature supportedFeature)
        {
            // ExportMetadata is always supported. The library and maintenance features depend on
            // expiry, RAW scanning is refused for Lite and Free, and any other feature is
            // unsupported.
            switch (supportedFeature)
            {
                case SupportedFeature.ExportMetadata:
                    return true;

                case SupportedFeature.AddLibrary:
                case SupportedFeature.ExecuteFileMaintenanceJobs:
                case SupportedFeature.CompleteLibraryMonitoring:
                    return !IsLicenseExpired();

                case SupportedFeature.ScanRAWFiles:
                    if (licenseType == LicenseType.Lite || licenseType == LicenseType.Free)
                        return false;
                    return true;

                default:
                    return false;
            }
        }

        public string GetSubscriptionId() => subscriptionId;

        public LicenseEnvironment GetLicenseEnvironment()
        {
            return LicenseEnvironment.Development;
        }

        public bool IsLicenseExpired()
        {
            var expiryDate = GetLicenseExpiryDate();

            if (expiryDate == null)
                return false;

            // Today must be strictly later than the expiry date, so a license whose expiry date is
            // today still counts as not expired.
            return DateTime.Today > expiryDate.Value;
        }


        public int GetDaysUntilExpiry()
        {
            var expiryDate = GetLicenseExpiryDate();

            if (expiryDate == null)
                return -1;

            // The fractional day count is truncated toward zero: an expiry 1.5 days after today
            // gives 1, and a past date gives a negative number.
            return (int)(expiryDate.Value.Subtract(DateTime.Today).TotalDays);
        }

        //-------------------------------------------------------
        // PCC implementation
        //-------------------------------------------------------

        private Task UpdatePeopleCountConstraintStatus()
        { 

            // Sends the stored snapshot and returns an already completed task, so awaiting it adds
            // no delay.
            this.mvxMessenger.Publish(new PeopleCountConstraintUpdateMessage(
                this, 
                warningMaxPCCReachedVisibility, 
                isPCCWarningMsgOn,
                isPCCLimitReached, 
                amountOfIdPeople,
                peopleInCache,
                maxPCCReached));

            return Task.CompletedTask;
        }

        private Task UpdateUILimitStatus()
        { 
            // Publishes a cleared message (zero visibility, no warning, zero counts) regardless of
            // the stored state, so UpdateUIForPCC resets the limit display instead of reporting
            // current counts.
            this.mvxMessenger.Publish(new PeopleCountConstraintUpdateMessage(
                this, 
                0, 
                false,
                false,
                0,
                0,
                false));
            
            return Task.CompletedTask;
        }


        /// <summary>
        /// Fire-and-forget: the call returns without the caller waiting on the publish.
        /// </summary>
        public async void UpdateUIForPCC() => await UpdateUILimitStatus();

        public bool HasPeopleCountConstraint()
        {
            return hasPeopleCountConstraint;
        }

        public bool IsPCCWarningMsgOn()
        {
            return isPCCWarningMsgOn;
        }

        public bool IsPCCLimitReached()
        {
            return isPCCLimitReached;
        }

        public int WarningMaxPCCReachedVisibility()
        {
            return warningMaxPCCReachedVisibility; 
        }
        

        public int AmountOfIdPeople()
        {
            return amountOfIdPeople;
        }

        public uint PeopleInCache { get => peopleInCache; set => peopleInCache = value; }

        /// <summary>
        /// Free gets 10 and every other type gets 100, widened from ushort to uint.
        /// </summary>
        public uint MaxIdPeopleAllowed => (uint)(licenseType == LicenseType.Free ? LicensingUtils.PCC_MAX_ALLOWED_ID_PEOPLE_FREE : LicensingUtils.PCC_MAX_ALLOWED_ID_PEOPLE);

        public string PCCLicense => GetLicenceTypeText();

        public bool MaxPCCReached()
        {
            // An int plus a uint is computed as long, so the sum cannot wrap. The comparison is
            // strict: 100 + 0 > 100 is false on the 100 limit, and 101 + 0 is true.
            maxPCCReached = (amountOfIdPeople + PeopleInCache) > MaxIdPeopleAllowed;
            return maxPCCReached;
        }
        //-------------------------------------------------------
        // Button Disabling
        //-------------------------------------------------------

        public bool CancelledLicense { get => cancelledLicense; set => cancelledLicense = value; }

        public bool HasPeopleCountConstraintAndOnTheLimit()
        {
            // True only for Lite, Evaluation or Free while the total has not exceeded the maximum;
            // Full always gives false.
            hasPeopleCountConstraintAndOnTheLimit = ((licenseType == LicenseType.Lite || licenseType == LicenseType.Evaluation || licenseType == LicenseType.Free) && !MaxPCCReached());
            return hasPeopleCountConstraintAndOnTheLimit;
        }

        public bool HasNotPeopleCountConstraintOrIsOnTheLimit()
        {
            
            // False only when a constrained type exceeds its maximum. For example, Free with 11
            // identified and none cached gives false, and Full gives true at any count.
            hasNotPeopleCountConstraintOrIsOnTheLimit = (!(licenseType == LicenseType.Lite || licenseType == LicenseType.Evaluation || licenseType == LicenseType.Free) || !MaxPCCReached());
            return hasNotPeopleCountConstraintOrIsOnTheLimit;

        }
        

        public void UpdatePeopleCountConstraint()
        {
            // Returns at once; the count refresh and the publish finish later because
            // CheckIdPeopleLimit is not awaited.
            CheckIdPeopleLimit();
        }

        private async Task<int> GetCountOfIdPeople()
        {
            // Stores the count in amountOfIdPeople as a side effect; the only caller ignores the
            // returned value.
            var countOfIdPeople = await peopleService.GetCountOfIdentifiedPeople();
            amountOfIdPeople = countOfIdPeople;
            return countOfIdPeople;
        }


        private async void CheckIdPeopleLimit()
        {
            await GetCountOfIdPeople();

            // For Free, with limits 8 and 10: a count of 8 or 9 is Visible, exactly 10 is
            // Visible1, 11 or more is Visible2 and below 8 is Collapsed. Other types use 90 and
            // 100 the same way. Cached people are not part of these bands.
            var warningLimit = licenseType == LicenseType.Free ? LicensingUtils.PCC_WARNING_MSG_MAX_ID_PEOPLE_FREE : LicensingUtils.PCC_WARNING_MSG_MAX_ID_PEOPLE;
            var maxLimit = licenseType == LicenseType.Free ? LicensingUtils.PCC_MAX_ALLOWED_ID_PEOPLE_FREE : LicensingUtils.PCC_MAX_ALLOWED_ID_PEOPLE;

            if (amountOfIdPeople >= warningLimit && amountOfIdPeople < maxLimit)
            {
                warningMaxPCCReachedVisibility = (int)VisibilitySates.Visible;
                isPCCWarningMsgOn = true;
                isPCCLimitReached = false;
            }
            else if (amountOfIdPeople == maxLimit)// in case of free, amount = 10
            {
                warningMaxPCCReachedVisibility = (int)VisibilitySates.Visible1;
                isPCCWarningMsgOn = true;
                isPCCLimitReached = true;
            }
            else if (amountOfIdPeople > maxLimit)
            {
                warningMaxPCCReachedVisibility = (int)VisibilitySates.Visible2;
                isPCCWarningMsgOn = true;
                isPCCLimitReached = true;
            }
            else
            {
                warningMaxPCCReachedVisibility = (int)VisibilitySates.Collapsed;
                isPCCWarningMsgOn = false;
                isPCCLimitReached = false;
            }
            // Publishing comes after all three fields are set, so subscribers get a consistent
            // snapshot.
            await UpdatePeopleCountConstraintStatus();
        }


        //-------
        // Other
        //-------
        private string GetLicenceTypeText()
        {
            LicenseType licenseType = GetLicenseType();

            // Evaluation is split by the extended flag, and any unlisted enum value falls through
            // to the unknown text.
            switch (licenseType)
            {
                case LicenseType.Evaluation:
                    if (IsExtendedEvaluationLicense())
                        return Strings.LicenseType_ExtendedEval;
                    return Strings.LicenceType_Eval;

                case LicenseType.Full:
                    return Strings.LicenseType_Full;
                case LicenseType.Lite:
                    return Strings.LicenseType_Lite;
                case LicenseType.Free:
                    return Strings.LicenseType_Free;
                default:
                    return Strings.LicenseType_Unknown;
            }
        }

        /// <summary>
        /// Reads the JSON parameters from the local data folder and applies each value through the
        /// manager's update methods. Any read or parse error is swallowed, and values already
        /// applied before a failure stay in place.
        /// </summary>
        private class MockLicenseLoader
        {
            public void InitializeMockLicenseParameters(IPlatformServices platformServices, MockLicenseManager manager) 
            {
                string licenseFileName = Path.Combine(platformServices.LocalDataFolder, "mock_license_params.json");

                if (File.Exists(licenseFileName))
                {
                    try 
                    {
                        string fileContent = File.ReadAllText(licenseFileName);

                        // JSON properties that are missing keep the params class defaults (null,
                        // false, the enum's default value), and those defaults are applied. For
                        // example, a file without ExpiryDate leaves a license that never expires.
                        var licenseLoaderParams = JsonConvert.DeserializeObject<MockLicenseLoaderParams>(fileContent);

                        manager.LicenseId = licenseLoaderParams.LicenseId;
                        manager.UpdateLicenseeEmail(licenseLoaderParams.LicenseeEmail);
                        manager.UpdateExpiryDate(licenseLoaderParams.ExpiryDate);
                        // Going through UpdateLicenseType also recomputes the people-count
                        // constraint flag for the loaded type.
                        manager.UpdateLicenseType(licenseLoaderParams.LicenseType);
                        manager.UpdateIsValidLicenseAvailable(licenseLoaderParams.IsValidLicenseAvailable);
                        manager.UpdateIsExtendedEvaluationLicense(licenseLoaderParams.IsExtendedEvaluationLicense);
                       
                    }
                    catch { } //No mock license parameters available to load
                }
            }

            private class MockLicenseLoaderParams
            {
                public string LicenseId { get; set; }  
                public string SubscriptionId { get; set; }
                public DateTime? ExpiryDate { get; set; }
                public string LicenseeEmail { get; set; }
                public LicenseType LicenseType { get; set; }
                public bool IsValidLicenseAvailable { get; set; }
                public bool IsExtendedEvaluationLicense { get; set; }
            }
        }
    }
}
