namespace Nordetia.Core.Services.Licensing
{
    /// <summary>
    /// Development is first, so a default value means no license is loaded.
    /// </summary>
    public enum LicenseEnvironment
    {
        /// <summary>
        /// Default/unset; used when no license is loaded yet
        /// </summary>
        Development,

        /// <summary>
        /// License is for production use
        /// </summary>
        Production
    }
}
