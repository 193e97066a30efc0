/*
 * Exposes the settings of a mock license manager as bindable properties for a test configuration
 * view. Every property reads and writes straight through to the MockLicenseManager held in the
 * single field, so the view model keeps no license state of its own. Construction fails unless the
 * injected license service is that mock.
 */
using System.Collections.Generic;
using Nordetia.Core.Services.Licensing;

namespace Nordetia.ViewModels.Test
{
    public class MockLicenseConfigViewModel : NordetiaViewModel
    {
        private MockLicenseManager licenseManager;

        public LicenseType SelectedLicenseType
        {
            get => licenseManager.GetLicenseType();
            set => licenseManager.UpdateLicenseType(value);
        }

        /// <summary>
        /// Fixed set of choices for SelectedLicenseType, built once per instance and never
        /// refreshed from the manager.
        /// </summary>
        public List<LicenseType> LicenseTypes { get; } = [LicenseType.Evaluation, LicenseType.Full, LicenseType.Lite, LicenseType.Free];

        public string LicenseeEmail
        {
            get => licenseManager.GetLicenseeEmail();
            set => licenseManager.UpdateLicenseeEmail(value);
        }

        public DateTime? ExpiryDate
        {
            get => licenseManager.GetLicenseExpiryDate();
            set => licenseManager.UpdateExpiryDate(value);
        }

        public bool IsValidLicenseAvailable
        {
            get => licenseManager.IsValidLicenseAvailable();
            set => licenseManager.UpdateIsValidLicenseAvailable(value);
        }

        public string LicenceId
        {
            get => licenseManager.LicenseId;
            set => licenseManager.LicenseId = value;
        }

        public bool IsExtendedEvaluationLicense
        {
            get => licenseManager.IsExtendedEvaluationLicense();
            set => licenseManager.UpdateIsExtendedEvaluationLicense(value);
        }

        public MockLicenseConfigViewModel(ILicenseManagerService licenseManagerService)
        {
            // The type test comes before the cast, so any other service ends in an
            // InvalidOperationException with a message instead of an InvalidCastException; a null
            // service also fails the test and throws.
            if (licenseManagerService is not MockLicenseManager)
            {
                throw new InvalidOperationException("View Model can only be initalized when LicenseManager is a MockLicenseManager");
            }

            this.licenseManager = (MockLicenseManager)licenseManagerService;
        }
    }
}
