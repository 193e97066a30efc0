/*
 * Answers licensing questions from properties held by the static LicenseFileStore: license type,
 * expiry, email, subscription, environment and which features are allowed. A license is loaded
 * from a fixed file in the platform's local data folder or from raw bytes. Replacing a license
 * overwrites that file, reloads it, and then either recounts identified people or publishes a
 * cleared people-count message. GetLicenseType is reached by most members and, as a side effect,
 * sets hasPeopleCountConstraint. The people-count part asks the people service for the number of
 * identified people, sorts it into warning bands against the license's limit, caches the result in
 * fields and publishes it over the MvvmCross messenger.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Licensing.Trial;
using Nordetia.ViewModels.Resources;

namespace LicenseManagement
{
    /// <summary>
    /// License values are read from LicenseFileStore on every call rather than cached; the instance
    /// fields hold only people-count state and flags derived from it.
    /// </summary>
    class LicenseManager2 : ServiceBase, ILicenseManagerService
    {
		private ObservableImmutableDictionary<long, Nordetia.Core.Models.TrackedPerson> trackedPeople;
		private IPlatformServices platformServices;
		private IPeopleService peopleService;
		private readonly IMvxMessenger messenger;
		/// <summary>
		/// Set by GetLicenseType: true for the two evaluation type strings and for Lite and Free.
		/// It is left unchanged when GetLicenseType returns before reaching the type-string checks
		/// (invalid license, day-limited trial or missing type property).
		/// </summary>
		private bool hasPeopleCountConstraint = false;
		private bool isPccWarningOn = false;
		private bool isPccLimitReached;
		/// <summary>
		/// Band set by RefreshPeopleCountConstraint: 0 below the warning threshold, 1 from the
		/// threshold up to the limit, 2 exactly at the limit, 3 above it.
		/// </summary>
		private int warningVisibility = 0;
		private int identifiedPeopleCount = 0;
		/// <summary>
		/// Set from outside through PeopleInCache and added to identifiedPeopleCount in
		/// MaxPCCReached.
		/// </summary>
		private uint peopleInCache = 0;
		/// <summary>
		/// Written only by MaxPCCReached, so the published value reflects the last call of that
		/// method, not a fresh computation.
		/// </summary>
		private bool maxPccReached = false;
		private bool cancelledLicense = false;
		private bool constraintAndOnTheLimit = false;
		private bool noConstraintOrOnTheLimit = false;

		public LicenseManager2(IPlatformServices platformServices, IPeopleService peopleService, IMvxMessenger messenger) : base(nameof(LicenseManager2))
		{
			this.platformServices = platformServices;
			this.peopleService = peopleService;
			this.messenger = messenger;
		}
		

		/// <summary>
		/// Reads the property twice, once to test and once to fetch; when it is absent, returns a
		/// fallback string from the string table instead of null, unlike GetLicenseeEmail and
		/// GetSubscriptionId.
		/// </summary>
		public string LicenseId
        {
            get
            {
                if (LicenseFileStore.LicenseFileStore.GetLicenseProperties().ContainsKey(
                    StringTable.StringTable.GetResourceString(47820)))
                {
                    return LicenseFileStore.LicenseFileStore.GetLicenseProperties()[
                        StringTable.StringTable.GetResourceString(47820)].ToString();
                }

                return StringTable.StringTable.GetResourceString(47842);
            }
        }

        /// <summary>
        /// (Optionally) Gets the date and time that the current license expires.
        /// </summary>
        public DateTime? GetLicenseExpiryDate()
        {
            // A day-limited trial has no stored expiry, so one is computed from the remaining
            // days: 30 total and 12 used gives today plus 18. If used exceeds total, the date is
            // in the past and IsLicenseExpired reports true.
            if (this.GetLicenseType() == LicenseType.Evaluation && this.IsTrialLicense())
            {
                int num = LicenseFileStore.LicenseFileStore.GetTrialDaysTotal();
                int num2 = LicenseFileStore.LicenseFileStore.GetTrialDaysUsed();
                return new DateTime?(DateTime.Today.AddDays(num - num2));
            }
            // Otherwise expiry comes from a license property; a missing or unparsable value yields
            // null, which IsLicenseExpired treats as not expired and GetDaysUntilExpiry as -1.
            if (!LicenseFileStore.LicenseFileStore.GetLicenseProperties().ContainsKey(StringTable.StringTable.GetResourceString(47908)))
            {
                Logger.Debug(StringTable.StringTable.GetResourceString(47938));
                return null;
            }
            DateTime date = DateTime.MinValue;
            if (!this.TryParseExpiryDate(LicenseFileStore.LicenseFileStore.GetLicenseProperties()[StringTable.StringTable.GetResourceString(47908)].ToString(), out date))
            {
                Logger.Debug(StringTable.StringTable.GetResourceString(47994));
                return null;
            }
            return new DateTime?(date);
        }

        /// <summary>
        /// (Optionally) Ties a license to an email address.
        /// </summary>
        /// <returns>The licensee email address.</returns>
        public string GetLicenseeEmail()
        {
            if (LicenseFileStore.LicenseFileStore.GetLicenseProperties().ContainsKey(StringTable.StringTable.GetResourceString(48048)))
            {
                return LicenseFileStore.LicenseFileStore.GetLicenseProperties()[StringTable.StringTable.GetResourceString(48048)].ToString();
            }
            return null;
        }

        /// <summary>
        /// Gets the current license type.
        /// </summary>
        public LicenseType GetLicenseType()
        {
            // Checks run in order: store validity, then day-limited trial, then the type property
            // string.
            if (!LicenseFileStore.LicenseFileStore.IsLicenseValid())
            {
                return LicenseType.None;
            }
            if (this.IsTrialLicense())
            {
                if (this.Logger.IsDebugEnabled)
                {
                    int num = LicenseFileStore.LicenseFileStore.GetTrialDaysTotal();
                    int num2 = LicenseFileStore.LicenseFileStore.GetTrialDaysUsed();
                    this.Logger.Debug<int, int>(StringTable.StringTable.GetResourceString(48062), num, num2);
                }
                return LicenseType.Evaluation;
            }
            if (!LicenseFileStore.LicenseFileStore.GetLicenseProperties().ContainsKey(StringTable.StringTable.GetResourceString(48180)))
            {
                Logger.Debug(StringTable.StringTable.GetResourceString(48206));
                return LicenseType.None;
            }
            string text = LicenseFileStore.LicenseFileStore.GetLicenseProperties()[StringTable.StringTable.GetResourceString(48180)].ToString();
			// Cleared before matching so that a Full or unrecognised type does not keep a flag set
			// for an earlier license.
			this.hasPeopleCountConstraint = false;
			// Both strings map to Evaluation; the second is the one IsExtendedEvaluationLicense
			// tests for.
			if (text == StringTable.StringTable.GetResourceString(48258) || text == StringTable.StringTable.GetResourceString(48270))
            {
				this.hasPeopleCountConstraint = true;
				return LicenseType.Evaluation;
            }
            if (text == StringTable.StringTable.GetResourceString(48298))
            {
                return LicenseType.Full;
            }
            if (text == StringTable.StringTable.GetResourceString(48310))
            {
                this.hasPeopleCountConstraint = true;
                return LicenseType.Lite;
            }
            if (text == StringTable.StringTable.GetResourceString(48322))
            {
                this.hasPeopleCountConstraint = true;
                return LicenseType.Free;
            }
            return LicenseType.None;
		}

		/// <summary>
		/// Indicates whether the currently loaded license is a trial.
		/// </summary>
		private bool IsTrialLicense()
		{
			// Only trials limited by days count here; a trial with another limit kind falls
			// through to the type-property checks in GetLicenseType.
			return LicenseFileStore.LicenseFileStore.IsTrial() && LicenseFileStore.LicenseFileStore.GetTrialLimitKind() == TrialLimitKind.Trial_Days;
		}

		/// <summary>
		/// Indicates whether a registered license is currently loaded.
		/// </summary>
		public bool IsValidLicenseAvailable()
		{
			// A license whose environment is not Production is rejected before any type check.
			if (!this.IsProductionLicense())
			{
				return false;
			}
			LicenseType licenseType = this.GetLicenseType();
			if (licenseType == LicenseType.None)
			{
				return false;
			}
			// For a day-limited trial the answer is the store's own validity check; every other
			// recognised type counts as valid.
			if (licenseType == LicenseType.Evaluation && this.IsTrialLicense())
			{
				this.Logger.Info(StringTable.StringTable.GetResourceString(48334));
				return LicenseFileStore.LicenseFileStore.IsLicenseValid();
			}
			return true;
		}

		/// <summary>
		/// Gets a value that indicates whether the license has expired.
		/// </summary>
		public bool IsLicenseExpired()
		{
			DateTime? licenseExpiryDate = this.GetLicenseExpiryDate();
			// Compares whole dates, so a license whose expiry date is today is not expired until
			// the next day.
			return licenseExpiryDate != null && DateTime.Today > licenseExpiryDate.Value;
		}

		/// <summary>
		/// Gets the number of days until the license expires.
		/// </summary>
		public int GetDaysUntilExpiry()
		{
			DateTime? licenseExpiryDate = this.GetLicenseExpiryDate();
			if (licenseExpiryDate == null)
			{
				return -1;
			}
			// Truncates toward zero: an expiry five days ahead gives 5, today gives 0, past dates
			// give negative counts.
			return (int)licenseExpiryDate.Value.Subtract(DateTime.Today).TotalDays;
		}

		/// <summary>
		/// Loads a license, if found.
		/// </summary>
		public void LoadLicense()
		{
			string licenseFilePath = this.GetLicenseFilePath();
			this.LoadLicense(licenseFilePath);
		}

		/// <summary>
		/// Loads a LID file, if found.
		/// </summary>
		public void LoadLicense(string path)
		{
			// A missing file returns silently and leaves whatever license the store already holds.
			if (!File.Exists(path))
			{
				return;
			}
			LicenseFileStore.LicenseFileStore.LoadFromFile(path);
		}

		/// <summary>
		/// Loads a license from its raw bytes.
		/// </summary>
		public void LoadLicense(byte[] ldtkBytes)
		{
			LicenseFileStore.LicenseFileStore.LoadFromBytes(ldtkBytes);
		}

		/// <summary>
		/// Gets the currently configured license file.
		/// </summary>
		public string GetLicenseFilePath()
		{
			return Path.Combine(this.platformServices.LocalDataFolder, StringTable.StringTable.GetResourceString(48400));
		}

		/// <summary>
		/// Replaces the current license file.
		/// </summary>
		public void ReplaceLicense(string path)
		{
			// Throws before touching the existing file, so a bad source path keeps the current
			// license in place.
			if (!File.Exists(path))
			{
				throw new InvalidOperationException(StringTable.StringTable.GetResourceString(48418));
			}
			string licenseFilePath = this.GetLicenseFilePath();
			// Deleted first because File.Copy without the overwrite flag throws when the
			// destination exists.
			if (File.Exists(licenseFilePath))
			{
				File.Delete(licenseFilePath);
			}
			File.Copy(path, licenseFilePath);
			this.LoadLicense(licenseFilePath);
			// The branch uses hasPeopleCountConstraint as last set by GetLicenseType; LoadLicense
			// itself does not call it.
			if (this.hasPeopleCountConstraint)
			{
				this.UpdatePeopleCountConstraint();
				return;
			}
			this.UpdateUIForPCC();
		}

		/// <summary>
		/// Replaces the current license file.
		/// </summary>
		public void ReplaceLicense(byte[] LldtkBytes)
		{
			// Same sequence as the path overload, with the bytes written to the license file
			// instead of copied from another file.
			string licenseFilePath = this.GetLicenseFilePath();
			if (File.Exists(licenseFilePath))
			{
				File.Delete(licenseFilePath);
			}
			File.WriteAllBytes(licenseFilePath, LldtkBytes);
			this.LoadLicense(licenseFilePath);
			if (this.hasPeopleCountConstraint)
			{
				this.UpdatePeopleCountConstraint();
				return;
			}
			this.UpdateUIForPCC();
		}

		/// <summary>
		/// Indicates whether the feature is supported by the current license.
		/// </summary>
		public bool IsFeatureSupported(SupportedFeature feature)
		{
			LicenseType licenseType = this.GetLicenseType();
			switch (feature)
			{
			case SupportedFeature.ScanRAWFiles:
				return licenseType != LicenseType.Lite && licenseType != LicenseType.Free;
			case SupportedFeature.ExportMetadata:
				// Evaluation qualifies only as a day-limited trial; an evaluation that comes from
				// the type property does not.
				return licenseType == LicenseType.Full || licenseType == LicenseType.Lite || licenseType == LicenseType.Free || (licenseType == LicenseType.Evaluation && this.IsTrialLicense());
			case SupportedFeature.AddLibrary:
			case SupportedFeature.ExecuteFileMaintenanceJobs:
			case SupportedFeature.CompleteLibraryMonitoring:
				// Needs any recognised license that has not passed its expiry date; a license with
				// no expiry date never blocks these features.
				return licenseType != LicenseType.None && !this.IsLicenseExpired();
			}
			// Any feature not listed above is unsupported.
			return false;
		}

		/// <summary>
		/// Gets the subscription ID of the current license.
		/// </summary>
		public string GetSubscriptionId()
		{
			if (!LicenseFileStore.LicenseFileStore.GetLicenseProperties().ContainsKey(StringTable.StringTable.GetResourceString(48490)))
			{
				return null;
			}
			return LicenseFileStore.LicenseFileStore.GetLicenseProperties()[StringTable.StringTable.GetResourceString(48490)].ToString();
		}

		/// <summary>
		/// Gets the environment to which this license is registered.
		/// </summary>
		public LicenseEnvironment GetLicenseEnvironment()
		{
			// Production only when the property exists and equals one string-table value; a
			// missing or different value counts as Development.
			if (LicenseFileStore.LicenseFileStore.GetLicenseProperties().ContainsKey(StringTable.StringTable.GetResourceString(48522)) && LicenseFileStore.LicenseFileStore.GetLicenseProperties()[StringTable.StringTable.GetResourceString(48522)].ToString() == StringTable.StringTable.GetResourceString(48548))
			{
				return LicenseEnvironment.Production;
			}
			return LicenseEnvironment.Development;
		}

		/// <summary>
		/// Gets a value indicating whether the currently loaded license is a production license.
		/// </summary>
		private bool IsProductionLicense()
		{
			return this.GetLicenseEnvironment() == LicenseEnvironment.Production;
		}

		/// <summary>
		/// Converts the license expiry date string into a date.
		/// </summary>
		private bool TryParseExpiryDate(string date, out DateTime expiryDate)
		{
			expiryDate = DateTime.MinValue;
			// Expects exactly 10 characters: two-digit day at position 0, two-digit month at 3,
			// four-digit year at 6; the characters at 2 and 5 are not checked.
			if (string.IsNullOrEmpty(date) || date.Length != 10)
			{
				return false;
			}
			bool result;
			try
			{
				int day = int.Parse(date.Substring(0, 2));
				int month = int.Parse(date.Substring(3, 2));
				int year = int.Parse(date.Substring(6, 4));
				if (this.Logger.IsTraceEnabled)
				{
					this.Logger.Trace<int, int, int>(StringTable.StringTable.GetResourceString(48572), day, month, year);
				}
				expiryDate = new DateTime(year, month, day);
				result = true;
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Indicates whether the current license is Extended Trial
		/// </summary>
		public bool IsExtendedEvaluationLicense()
		{
			// When GetLicenseType gives Evaluation for a non-trial license, the type property must
			// exist, so this indexer finds its key.
			return this.GetLicenseType() == LicenseType.Evaluation && !this.IsTrialLicense() && LicenseFileStore.LicenseFileStore.GetLicenseProperties()[StringTable.StringTable.GetResourceString(48180)].ToString() == StringTable.StringTable.GetResourceString(48270);
		}

		//people limit related behaviours
		private Task PublishPeopleCountConstraint()
		{
			// Sends the cached fields as they stand; nothing is recomputed here.
			this.messenger.Publish<Nordetia.Core.Messaging.PeopleCountConstraintUpdateMessage>(new Nordetia.Core.Messaging.PeopleCountConstraintUpdateMessage(this, this.warningVisibility, this.isPccWarningOn, this.isPccLimitReached, this.identifiedPeopleCount, this.peopleInCache, this.maxPccReached));
			return Task.CompletedTask;
		}

		private Task PublishClearedPeopleCountConstraint()
		{
			// All-zero message, published when the replaced license has no people-count
			// constraint.
			this.messenger.Publish<Nordetia.Core.Messaging.PeopleCountConstraintUpdateMessage>(new Nordetia.Core.Messaging.PeopleCountConstraintUpdateMessage(this, 0, false, false, 0, 0U, false));
			return Task.CompletedTask;
		}

		/// <summary>
		/// ReplaceLicense calls this when hasPeopleCountConstraint is false, so listeners drop any
		/// earlier warning state.
		/// </summary>
		public async void UpdateUIForPCC()
		{
			await this.PublishClearedPeopleCountConstraint();
		}
		
		public bool HasPeopleCountConstraint()
		{
			return this.hasPeopleCountConstraint;
		}

		public bool IsPCCWarningMsgOn()
		{
			return this.isPccWarningOn;
		}

		public bool IsPCCLimitReached()
		{
			return this.isPccLimitReached;
		}

		public int WarningMaxPCCReachedVisibility()
		{
			return this.warningVisibility;
		}

		public int AmountOfIdPeople()
		{
			return this.identifiedPeopleCount;
		}

		public uint PeopleInCache
		{
			get
			{
				return this.peopleInCache;
			}
			set
			{
				this.peopleInCache = value;
			}
		}

		/// <summary>
		/// Free allows 10 and every other type, None included, allows 100, matching the limits used
		/// in RefreshPeopleCountConstraint.
		/// </summary>
		public uint MaxIdPeopleAllowed
		{
			get
			{
				if (this.GetLicenseType() != LicenseType.Free)
				{
					return 100U;
				}
				return 10U;
			}
		}

		public string PCCLicense
		{
			get
			{
				return this.GetLicenseTypeDisplayName();
			}
		}

		public bool MaxPCCReached()
		{
			// Adds the cached identified count to the people in cache: 95 + 6 = 101 exceeds 100,
			// while exactly 100 does not. The identified count is only as fresh as the last
			// refresh.
			this.maxPccReached = (this.identifiedPeopleCount + (long)this.PeopleInCache) > this.MaxIdPeopleAllowed;
			return this.maxPccReached;
		}

		public bool CancelledLicense
		{
			get
			{
				return this.cancelledLicense;
			}
			set
			{
				this.cancelledLicense = value;
			}
		}

		public bool HasPeopleCountConstraintAndOnTheLimit()
		{
			// True when a constraint applies and the combined count is still within the limit; it
			// also updates maxPccReached through MaxPCCReached.
			this.constraintAndOnTheLimit = this.hasPeopleCountConstraint && !this.MaxPCCReached();
			return this.constraintAndOnTheLimit;
		}

		public bool HasNotPeopleCountConstraintOrIsOnTheLimit()
		{
			// Short-circuits: with no constraint, MaxPCCReached is not called and maxPccReached
			// keeps its previous value.
			this.noConstraintOrOnTheLimit = (!this.HasPeopleCountConstraint() || !this.MaxPCCReached());
			return this.noConstraintOrOnTheLimit;
		}

		public void UpdatePeopleCountConstraint()
		{
			// RefreshPeopleCountConstraint is async void, so this returns before the count arrives
			// and before the fields change.
			this.RefreshPeopleCountConstraint();
		}

		private async Task<int> GetCountOfIdentifiedPeople()
		{
			int num = await this.peopleService.GetCountOfIdentifiedPeople();
			// Cached so that the synchronous getters and MaxPCCReached can use it without querying
			// again.
			this.identifiedPeopleCount = num;
			return num;
		}

		private async void RefreshPeopleCountConstraint()
		{
			await this.GetCountOfIdentifiedPeople();
			// Free warns from 8 and limits at 10; other types warn from 90 and limit at 100. Under
			// Full, 95 gives band 1; under Free, 10 gives band 2 and 12 gives band 3.
			int warningThreshold = (this.GetLicenseType() == LicenseType.Free) ? 8 : 90;
			int limit = (this.GetLicenseType() == LicenseType.Free) ? 10 : 100;
			if (this.identifiedPeopleCount >= warningThreshold && this.identifiedPeopleCount < limit)
			{
				this.warningVisibility = 1;
				this.isPccWarningOn = true;
				this.isPccLimitReached = false;
			}
			else if (this.identifiedPeopleCount == limit)
			{
				this.warningVisibility = 2;
				this.isPccWarningOn = true;
				this.isPccLimitReached = true;
			}
			else if (this.identifiedPeopleCount > limit)
			{
				this.warningVisibility = 3;
				this.isPccWarningOn = true;
				this.isPccLimitReached = true;
			}
			else
			{
				this.warningVisibility = 0;
				this.isPccWarningOn = false;
				this.isPccLimitReached = false;
			}
			// Published after all fields are set, so the message and the getters agree.
			await this.PublishPeopleCountConstraint();
		}

		private string GetLicenseTypeDisplayName()
		{
			// Evaluation splits into extended or plain by the type string; None and any other
			// value map to the unknown name.
			switch (this.GetLicenseType())
			{
				case LicenseType.Evaluation:
					if (this.IsExtendedEvaluationLicense())
					{
						return Strings.LicenseType_ExtendedEval;
					}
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
	}
}
