/*
 * Features passed to ILicenseManagerService.IsFeatureSupported to ask whether each one is allowed
 * under the current license.
 */
namespace Nordetia.Core.Services.Licensing
{
    public enum SupportedFeature
    {
        ExportMetadata,
        AddLibrary,
        ExecuteFileMaintenanceJobs,
        CompleteLibraryMonitoring,
        ScanRAWFiles,
        /// <summary>
        /// Scanning WebP files.
        /// </summary>
        WebpImage
    }
}
