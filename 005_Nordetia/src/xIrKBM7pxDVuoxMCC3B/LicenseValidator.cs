using System;
using System.ComponentModel;

namespace xIrKBM7pxDVuoxMCC3B
{
    /// <summary>
    /// The licence provider on the application class, asked by LicenseManager.Validate at start.
    /// It grants a licence only when the licence file store holds a verified licence; otherwise it
    /// gives none and Validate refuses the start. It makes no key and reads the store each time.
    /// </summary>
    internal class LicenseValidator : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            return LicenseFileStore.LicenseFileStore.IsLicenseValid() ? new StoreLicense() : null;
        }

        /// <summary>
        /// "Licensed" for a verified licence, "Evaluation" for a verified trial licence.
        /// </summary>
        private sealed class StoreLicense : License
        {
            public override string LicenseKey
            {
                get
                {
                    return LicenseFileStore.LicenseFileStore.IsTrial() ? "Evaluation" : "Licensed";
                }
            }

            public override void Dispose()
            {
            }
        }
    }
}
