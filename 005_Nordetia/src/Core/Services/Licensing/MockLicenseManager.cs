/*
 * Keeps license state in memory for the ILicenseManagerService interface. It starts as a Full
 * license with no practical expiry, then overwrites that state from a JSON file in the local data
 * folder when one can be read. Getters and feature checks derive their answers from the license
 * type, the expiry date and the people counts. RefreshPeopleCountConstraint fetches the
 * identified-people count from the people service, sets warning-level fields and publishes them
 * through the messenger. The PCC query methods read those same fields, so they only reflect the
 * last completed refresh.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.Plugin.Messenger;
using Nordetia.Core.Collections;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using App.Resources2;
using Newtonsoft.Json;
using Xamarin.Essentials;
using LicenseType = Nordetia.Core.Services.Licensing.LicenseType;

namespace Nordetia.Core.Services.Licensing
{
	public class MockLicenseManager :
		ILicenseManagerService
	{
		private readonly IPlatformServices _platformServices;

		private ObservableImmutableDictionary<long, TrackedPerson> PeopleInCacheDict;

		private IPeopleService _peopleService;

		private readonly IMvxMessenger _mvxMessenger;

		/// <summary>
		/// Set to a new GUID for each instance; the stored license file's SubscriptionId is not
		/// copied here, so this value differs on every construction.
		/// </summary>
		private string _subscriptionId;
		private DateTime? _expiryDate;
		private string _licenseeEmail;
		private LicenseType _licenseType;
		private bool _isValidLicenseAvailable;
		private bool _isExtendedEvaluationLicense;
		private bool _hasPeopleCountConstraint;
		private bool _peopleCountConstraintWarningMsgOn;
		private bool _peopleCountConstraintLimitReached;
		/// <summary>
		/// Warning level written by RefreshPeopleCountConstraint: 0 means below the warning band, 1
		/// inside it, 2 exactly at the limit and 3 above it.
		/// </summary>
		private int _warningMaxPCCReachedVisibility_i;
		private int _amountOfIdPeople;
		private uint _peopleInCache;
		private bool _isTrialLimitReached;
		private bool _isLicenseCancelled;
		private bool _hasPeopleCountConstraintAndOnTheLimit;
		private bool _hasNotPeopleCountConstraintOrIsOnTheLimit;

		public MockLicenseManager(IPlatformServices platformServices, IPeopleService peopleService, IMvxMessenger mvxMessenger)
		{
			_subscriptionId                   = Guid.NewGuid().ToString();
			_hasPeopleCountConstraint         = false;
			_peopleCountConstraintWarningMsgOn = false;
			_peopleCountConstraintLimitReached = false;
			_warningMaxPCCReachedVisibility_i  = 0;
			_amountOfIdPeople                  = 0;
			PeopleInCache                     = 0;
			_isTrialLimitReached              = false;
			_isLicenseCancelled               = false;
			// Both flags start true and are only recomputed when their matching Has... methods are
			// called.
			_hasPeopleCountConstraintAndOnTheLimit = true;
			_hasNotPeopleCountConstraintOrIsOnTheLimit = true;

			PeopleInCacheDict = new ObservableImmutableDictionary<long, TrackedPerson>();

			_platformServices = platformServices;
			_peopleService    = peopleService;
			LicenseId         = StringTable.StringTable.GetResourceString(104052);
			_expiryDate       = DateTime.MaxValue;
			_licenseeEmail    = StringTable.StringTable.GetResourceString(104142);
			_licenseType      = LicenseType.Full;
			_isExtendedEvaluationLicense = false;
			_isValidLicenseAvailable = true;
			// Keeps _hasPeopleCountConstraint consistent with the default Full type, which leaves
			// it false.
			UpdateLicenseType(_licenseType);
			// The messenger must be assigned before anything publishes. The file loader below only
			// calls Update methods, so it does not publish.
			this._mvxMessenger = mvxMessenger;

			// Pre-load the license file
			new LicenseFileLoader().ApplyStoredLicense(platformServices, this);
		}

		public void UpdateExpiryDate(DateTime? expiryDate)
		{
			_expiryDate = expiryDate;
		}

		public void UpdateLicenseeEmail(string licenseeEmail)
		{
			_licenseeEmail = licenseeEmail;
		}

		public void UpdateLicenseType(LicenseType licenseType)
		{
			_licenseType = licenseType;
			
			// Lite, Evaluation and Free are the people-count-limited types; any other type clears
			// the flag.
			if ( licenseType == LicenseType.Lite ||
			     licenseType == LicenseType.Evaluation  ||
			     licenseType == LicenseType.Free)
			{
				_hasPeopleCountConstraint = true;
			}
			else
			{
				_hasPeopleCountConstraint = false;
			}
		}

		public void UpdateIsValidLicenseAvailable(bool isValidLicenseAvailable)
		{
			_isValidLicenseAvailable = isValidLicenseAvailable;
		}

		public void UpdateIsExtendedEvaluationLicense(bool isExtendedEvaluationLicense)
		{
			_isExtendedEvaluationLicense = isExtendedEvaluationLicense;
		}

		public string LicenseId { get; set; }

		public DateTime? GetLicenseExpiryDate() => _expiryDate;

		public string GetLicenseeEmail() => _licenseeEmail;

		public LicenseType GetLicenseType() => _licenseType;

		public bool IsValidLicenseAvailable() => _isValidLicenseAvailable;
		public bool IsExtendedEvaluationLicense() => _isExtendedEvaluationLicense;

		public void LoadLicense()
		{

		}

		public string GetLicenseFilePath()
		{
			return Path.Combine(_platformServices.LocalDataFolder, StringTable.StringTable.GetResourceString(48400));
		}

		public void ReplaceLicense(string newLicenseFilePath)
		{
		}

		public void ReplaceLicense(byte[] newLicenseContent)
		{
		}

		public void LoadLicense(string filePath)
		{
		}

		public void LoadLicense(byte[] fileContent)
		{
		}

		/// <summary>
		/// Decides per feature. ExportMetadata is always allowed. Library and maintenance features
		/// depend on expiry. RAW scanning depends on the license type. Any feature not listed
		/// returns false.
		/// </summary>
		public bool IsFeatureSupported(SupportedFeature supportedFeature)
		{
			switch (supportedFeature)
			{
				case SupportedFeature.ExportMetadata:
					return true;
				case SupportedFeature.AddLibrary:
				case SupportedFeature.ExecuteFileMaintenanceJobs:
				case SupportedFeature.CompleteLibraryMonitoring:
					return !IsLicenseExpired();
				case SupportedFeature.ScanRAWFiles:
					// Evaluation still gets RAW scanning; only Lite and Free lose it.
					if (_licenseType == LicenseType.Lite || _licenseType == LicenseType.Free)
						return false;
					return true;
				default:
					return false;
			}

		}

		public string GetSubscriptionId()
		{
			return _subscriptionId;
		}

		public LicenseEnvironment GetLicenseEnvironment()
		{
			return LicenseEnvironment.Development;
		}

		public bool IsLicenseExpired()
		{
			var expiryDate = GetLicenseExpiryDate();

			if (!expiryDate.HasValue) return false;
			// DateTime.Today is midnight, so the expiry day itself still counts as valid and the
			// license is expired only from the next day on. A null expiry never expires.
			return DateTime.Today > expiryDate;
		}

		public int GetDaysUntilExpiry()
		{
			var expiryDate = GetLicenseExpiryDate();

			if (!expiryDate.HasValue) return -1;
			// The fractional day count is truncated toward zero. With the default
			// DateTime.MaxValue, the result is a few million days and still fits in an int.
			return (int)expiryDate.Value.Subtract(DateTime.Today).TotalDays;
		}

		private Task NotifyPeopleCountConstraintUpdateMessage()
		{
			// Sends a snapshot of the current fields. Callers must update the fields before
			// calling this, or stale values are published.
			this._mvxMessenger.Publish(new PeopleCountConstraintUpdateMessage(this, 
				this._warningMaxPCCReachedVisibility_i, this._peopleCountConstraintWarningMsgOn,
				this._peopleCountConstraintLimitReached, this._amountOfIdPeople, this.PeopleInCache, this._isTrialLimitReached));
			return Task.CompletedTask;
		}

		private Task NotifyResetPeopleCountConstraintUpdateMessage()
		{
			// Publishes zero and false for every value, regardless of the stored fields, which are
			// left unchanged.
			this._mvxMessenger.Publish(new PeopleCountConstraintUpdateMessage(this, 0, false,	false, 0,
				0, false));
			return Task.CompletedTask;
		}

		/// <summary>
		/// After working with FormMaintenance, the warning need to be updated.
		/// Mock. Publishes a reset of the people count constraint warning.
		/// </summary>
		public async void UpdateUIForPCC()
		{
			await NotifyResetPeopleCountConstraintUpdateMessage();
		}

		public bool HasPeopleCountConstraint()
		{
			return this._hasPeopleCountConstraint;
		}

		public bool IsPCCWarningMsgOn()
		{
			return this._peopleCountConstraintWarningMsgOn;
		}

		public bool IsPCCLimitReached()
		{
			return this._peopleCountConstraintLimitReached;
		}

		public int WarningMaxPCCReachedVisibility()
		{
			return this._warningMaxPCCReachedVisibility_i;
		}

		public int AmountOfIdPeople()
		{
			return _amountOfIdPeople;
		}

		public uint PeopleInCache
		{
			get
			{
				return _peopleInCache;
			}
			set
			{
				_peopleInCache = value;
			}
		}

		public uint MaxIdPeopleAllowed
		{
			get
			{
				// The Free type allows 10 people; every other type allows 100, including Full.
				return _licenseType == LicenseType.Free ? 10U : 100U;
			}
		}

		public string PCCLicense
		{
			get { return GetLicense(); }
		}

		public bool MaxPCCReached()
		{
			// Adds the database count and the cache count. For example, a Free license with 7
			// identified and 4 cached people gives 11 > 10, so true. The result is also stored and
			// goes into the next published message.
			_isTrialLimitReached = _amountOfIdPeople + PeopleInCache > MaxIdPeopleAllowed;
			return _isTrialLimitReached;
		}

		public bool CancelledLicense
		{
			get
			{
				return _isLicenseCancelled;
			}
			set
			{
				_isLicenseCancelled = value;
			}
		}

		public bool HasPeopleCountConstraintAndOnTheLimit()
		{
			// True only when the type is limited and the combined count is still within
			// MaxIdPeopleAllowed. Calling this also refreshes _isTrialLimitReached through
			// MaxPCCReached.
			if ( (GetLicenseType() == LicenseType.Lite ||
			     GetLicenseType() == LicenseType.Evaluation ||
			     GetLicenseType() == LicenseType.Free) && !MaxPCCReached())
				_hasPeopleCountConstraintAndOnTheLimit = true;
			else
				_hasPeopleCountConstraintAndOnTheLimit = false;

			return _hasPeopleCountConstraintAndOnTheLimit;
		}

		public bool HasNotPeopleCountConstraintOrIsOnTheLimit()
		{
			// Because && binds tighter than ||, this reads as "not a limited type, or the limit is
			// not exceeded". MaxPCCReached runs only when the type is limited.
			if (GetLicenseType() != LicenseType.Lite &&
			    GetLicenseType() != LicenseType.Evaluation &&
			    GetLicenseType() != LicenseType.Free || !MaxPCCReached())
				_hasNotPeopleCountConstraintOrIsOnTheLimit = true;
			else
				_hasNotPeopleCountConstraintOrIsOnTheLimit = false;

			return _hasNotPeopleCountConstraintOrIsOnTheLimit;
		}

		public void UpdatePeopleCountConstraint()
		{
			// RefreshPeopleCountConstraint is async void, so this returns before the count is
			// fetched and the message is published.
			RefreshPeopleCountConstraint();
		}

		/// <summary>
		/// Reads the amount of identified people from the database
		/// </summary>
		private async Task<int> AmountOfIdPeopleAsync()
		{
			// ConfigureAwait(true) resumes on the captured context, so the field writes and the
			// publish that follow happen there.
			_amountOfIdPeople = await _peopleService.GetCountOfIdentifiedPeople().ConfigureAwait(true);
			return _amountOfIdPeople;
		}

		/// <summary>
		/// Updates the warning state from the amount of identified people and notifies the viewmodels.
		/// </summary>
		private async void RefreshPeopleCountConstraint()
		{
			// Update _amountOfIdPeople
			await AmountOfIdPeopleAsync();

			ushort minPCC, maxPCC;
			// These bands do not check whether the type is limited. Free warns from 8 and limits
			// at 10; every other type, Full included, warns from 90 and limits at 100. Example: a
			// Free license with 9 people gives level 1, 10 gives level 2, 12 gives level 3, and 5
			// gives level 0.
			minPCC = (ushort)(_licenseType == LicenseType.Free ? 8 : 90);
			maxPCC = (ushort)(_licenseType == LicenseType.Free ? 10 : 100);

			// 1st: We need to know if it is number 8/9 to sent the WarningMsg
			if (_amountOfIdPeople >= minPCC && _amountOfIdPeople < maxPCC)
			{
				_warningMaxPCCReachedVisibility_i = 1;
				_peopleCountConstraintWarningMsgOn = true;
				_peopleCountConstraintLimitReached = false;
			}
			else if (_amountOfIdPeople == maxPCC)
			{
				// 2nd: We need to know if it is the number 10 to sent the WarningMsg
				_warningMaxPCCReachedVisibility_i = 2;
				_peopleCountConstraintWarningMsgOn = true;
				_peopleCountConstraintLimitReached = true;
			}
			else if (_amountOfIdPeople > maxPCC)
			{
				// 3rd: We need to know if it is the number >10 to sent the WarningMsg
				_warningMaxPCCReachedVisibility_i = 3;
				_peopleCountConstraintWarningMsgOn = true;
				_peopleCountConstraintLimitReached = true;
			}
			else
			{
				_warningMaxPCCReachedVisibility_i = 0;
				_peopleCountConstraintWarningMsgOn = false;
				_peopleCountConstraintLimitReached = false;
			}

			// Notify the change back to viewmodels
			await NotifyPeopleCountConstraintUpdateMessage();
		}

		/// <summary>
		/// Get the right String-License type
		/// </summary>
		private string GetLicense()
		{
			// Evaluation has two display strings chosen by the extended flag. Types not listed
			// fall back to the unknown string.
			switch (GetLicenseType())
			{
				case LicenseType.Evaluation:
					if (IsExtendedEvaluationLicense())
						return StringResources.LicenseType_ExtendedEval;

					return StringResources.LicenceType_Eval;
				case LicenseType.Full:
					return StringResources.LicenseType_Full;
				case LicenseType.Lite:
					return StringResources.LicenseType_Lite;
				case LicenseType.Free:
					return StringResources.LicenseType_Free;
				default:
					return StringResources.LicenseType_Unknown;
			}
		}

		private class LicenseFileLoader
		{
			public void ApplyStoredLicense(IPlatformServices platformServices, MockLicenseManager manager)
			{
				var licenseFilePath = Path.Combine(platformServices.LocalDataFolder,
					StringTable.StringTable.GetResourceString(155222));

				// When the file is absent, the constructor defaults stay in place.
				if (File.Exists(licenseFilePath))
				{
					// Any read or parse failure is caught, including a null result when the JSON
					// is the literal null. Update calls that already ran before the failure keep
					// their values.
					try
					{
						var licenseContent = File.ReadAllText(licenseFilePath);

						var licenseDetails = JsonConvert.DeserializeObject<LicenseFileData>(licenseContent);

						manager.LicenseId = licenseDetails.LicenseId;
						manager.UpdateLicenseeEmail(licenseDetails.LicenseeEmail);
						manager.UpdateExpiryDate(licenseDetails.ExpiryDate);
						// Going through UpdateLicenseType rather than setting the field directly
						// also recomputes the people-count constraint flag.
						manager.UpdateLicenseType(licenseDetails.LicenseType);
						manager.UpdateIsValidLicenseAvailable(licenseDetails.IsValidLicenseAvailable);
						manager.UpdateIsExtendedEvaluationLicense(licenseDetails.IsExtendedEvaluationLicense);
					}
					catch
					{
						// Swallow
					}
				}
			}

			/// <summary>
			/// Shape of the stored JSON. Properties missing from the file keep C# defaults: a null
			/// ExpiryDate means the license never expires, and a false IsValidLicenseAvailable
			/// marks it invalid.
			/// </summary>
			private class LicenseFileData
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
