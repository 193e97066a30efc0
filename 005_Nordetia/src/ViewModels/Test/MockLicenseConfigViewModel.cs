/*
 * Exposes a test screen for a mock license manager. Each bindable property reads from and writes
 * straight through to that manager, so the view model keeps no license state of its own apart from
 * the fixed list of selectable license types. The constructor accepts the licensing service only
 * when it is the mock implementation and throws otherwise.
 */
using MvvmCross.Commands;
using System;
using System.Collections.Generic;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.ViewModels;

namespace Nordetia.ViewModels.Test
{
    public class MockLicenseConfigViewModel : NordetiaViewModel
    {
        private MockLicenseManager MockLicenseManager;
        /// <summary>
        /// Fixed choices for a license picker, in the order Evaluation, Full, Lite, Free; it is
        /// filled once in the constructor and never changed.
        /// </summary>
        public List<LicenseType> LicenseTypes => licenseTypes;
        readonly List<LicenseType> licenseTypes;
        public LicenseType SelectedLicenseType
        {
            // Setters here only forward the value to the manager and raise no property change
            // notification themselves.
            get => MockLicenseManager.GetLicenseType();
            set => MockLicenseManager.UpdateLicenseType(value);
        }
        public string LicenseeEmail
        {
            get => MockLicenseManager.GetLicenseeEmail();
            set => MockLicenseManager.UpdateLicenseeEmail(value);
        }
        public DateTime? ExpiryDate
        {
            get => MockLicenseManager.GetLicenseExpiryDate();
            set => MockLicenseManager.UpdateExpiryDate(value);
        }
        public bool IsValidLicenseAvailable
        {
            get => MockLicenseManager.IsValidLicenseAvailable();
            set => MockLicenseManager.UpdateIsValidLicenseAvailable(value);
        }

        public string LicenceId
        {
            get => MockLicenseManager.LicenseId;
            set => MockLicenseManager.LicenseId = value;
        }

        public bool IsExtendedEvaluationLicense
        {
            get => MockLicenseManager.IsExtendedEvaluationLicense();
            set => MockLicenseManager.UpdateIsExtendedEvaluationLicense(value);
        }

        public MockLicenseConfigViewModel(ILicenseManagerService licenseManagerService)
        {
            licenseTypes = new List<LicenseType>() { LicenseType.Evaluation, LicenseType.Full, LicenseType.Lite, LicenseType.Free };

            // The type test comes before the cast, so the cast below cannot fail, and a real
            // license manager stops construction with the localised message.
            if (!(licenseManagerService is MockLicenseManager))
            {
                throw new InvalidOperationException(Strings.Value.MockLicenseConfigCheck);
            }

            MockLicenseManager = (MockLicenseManager) licenseManagerService;
        }

    }
}
