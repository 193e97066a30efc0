namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Registry locations for Windows registry operations.
    /// </summary>
    public enum RegistryLocation
    {
        /// <summary>
        /// Per-user registry hive.
        /// </summary>
        CurrentUser,
        /// <summary>
        /// Machine-wide registry hive.
        /// </summary>
        LocalMachine
    }
}
