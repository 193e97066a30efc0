namespace Nordetia.Core.Services.Licensing
{
    /// <summary>
    /// Central access point for loading licenses, checking expiry and feature gating, and the
    /// people-count constraint (PCC).
    /// </summary>
    public interface ILicenseManagerService
    {
        // Load/Replace Licenses
        void ReplaceLicense(string newLicenseFilePath);
        /// <summary>
        /// Byte overload replaces the license from in-memory content instead of a file path.
        /// </summary>
        void ReplaceLicense(byte[] newLicenseContent);
        /// <summary>
        /// Loads from the default location that GetLicenseFilePath reports.
        /// </summary>
        void LoadLicense();
        /// <summary>
        /// Loads from in-memory content without touching the license file.
        /// </summary>
        void LoadLicense(byte[] licenseContent);
        /// <summary>
        /// Loads from an explicit path rather than the default location.
        /// </summary>
        void LoadLicense(string filePath);

        /// <summary>
        /// Location used by the parameterless LoadLicense.
        /// </summary>
        string GetLicenseFilePath();

        // PCC
        int WarningMaxPCCReachedVisibility();
        /// <summary>
        /// PCC members track identified people against the licensed maximum.
        /// </summary>
        bool IsPCCWarningMsgOn();
        /// <summary>
        /// Reports whether the people-count limit has been reached.
        /// </summary>
        bool IsPCCLimitReached();
        /// <summary>
        /// True only when a people-count constraint exists and the count is at its limit.
        /// </summary>
        bool HasPeopleCountConstraintAndOnTheLimit();
        /// <summary>
        /// True when there is no people-count constraint or the count is at its limit.
        /// </summary>
        bool HasNotPeopleCountConstraintOrIsOnTheLimit();
        /// <summary>
        /// Recomputes the constraint state from the current license.
        /// </summary>
        void UpdatePeopleCountConstraint();
        /// <summary>
        /// Pushes the current PCC state to the UI.
        /// </summary>
        void UpdateUIForPCC();
        /// <summary>
        /// Returns how many identified people are counted against the limit.
        /// </summary>
        int AmountOfIdPeople();
        /// <summary>
        /// Reports whether the people-count maximum has been reached.
        /// </summary>
        bool MaxPCCReached();
        /// <summary>
        /// Reports whether the loaded license sets a people-count limit at all.
        /// </summary>
        bool HasPeopleCountConstraint();
        /// <summary>
        /// Settable so the count can be updated as people are identified.
        /// </summary>
        uint PeopleInCache { get; set; }
        /// <summary>
        /// Unsigned, so the maximum can never be negative.
        /// </summary>
        uint MaxIdPeopleAllowed { get; }
        /// <summary>
        /// Raw PCC value from the license.
        /// </summary>
        string PCCLicense { get; }
        /// <summary>
        /// Settable flag for a license that has been cancelled.
        /// </summary>
        bool CancelledLicense { get; set; }

        /// <summary>
        /// Is there a valid license file available
        /// </summary>
        /// <returns></returns>
        bool IsValidLicenseAvailable();

        /// <summary>
        /// Expiry is reported separately from IsValidLicenseAvailable.
        /// </summary>
        bool IsLicenseExpired();

        /// <summary>
        /// None is the first enum value, so an unset LicenseType reads as None.
        /// </summary>
        LicenseType GetLicenseType();

        /// <summary>
        /// Distinguishes an extended evaluation from a standard one.
        /// </summary>
        bool IsExtendedEvaluationLicense();

        /// <summary>
        /// Gets the expiry date of the current license, or null if no license is loaded
        /// </summary>
        /// <returns></returns>
        System.DateTime? GetLicenseExpiryDate();

        /// <summary>
        /// Gets the number of days until the license expires
        /// </summary>
        /// <returns></returns>
        int GetDaysUntilExpiry();

        /// <summary>
        /// Gets the email of the license holder (licensee), or null if no license is loaded
        /// </summary>
        /// <returns></returns>
        string GetLicenseeEmail();

        /// <summary>
        /// Gets the subscription ID assigned to the license, or null if no license is loaded
        /// </summary>
        /// <returns></returns>
        string GetSubscriptionId();

        /// <summary>
        /// Identifier of the loaded license.
        /// </summary>
        string LicenseId { get; }

        /// <summary>
        /// Gets the environment this license was generated for, or Development if no license is loaded
        /// </summary>
        /// <returns></returns>
        LicenseEnvironment GetLicenseEnvironment();

        /// <summary>
        /// Feature gating for the values in SupportedFeature.
        /// </summary>
        bool IsFeatureSupported(SupportedFeature supportedFeature);
    }
}
