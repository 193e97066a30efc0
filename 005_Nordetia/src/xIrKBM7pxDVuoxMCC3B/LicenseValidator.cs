using System;
using System.ComponentModel;

namespace xIrKBM7pxDVuoxMCC3B
{
    /// <summary>
    /// The licence provider on the application class, asked by LicenseManager.Validate at start.
    /// It first loads the stored licence file into the licence file store, as the licence manager
    /// does (LicenseManager2.LoadLicense, at GetLicenseFilePath; a missing file loads nothing), then
    /// grants a licence only when the store holds a verified licence; otherwise it gives none and
    /// Validate refuses the start. It makes no key.
    /// </summary>
    internal class LicenseValidator : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            new LicenseManagement.LicenseManager2(new Nordetia.Windows.Tray.Services.PlatformServices(null), null, null).LoadLicense();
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
