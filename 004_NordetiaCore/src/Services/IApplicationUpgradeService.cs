using System.Threading.Tasks;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Defines the application upgrade service.
    /// </summary>
    public interface IApplicationUpgradeService
    {
        /// <summary>
        /// Updates the application.
        /// </summary>
        Task UpgradeApplication();

        /// <summary>
        /// Takes the same kind of version key as IsFaceTemplateUpgradeNeeded, so both should be
        /// given the same key when checking one upgrade.
        /// </summary>
        Task<bool> CheckUpgradeFaceTemplates(string versionKey);

        /// <summary>
        /// Determines whether [is face template upgrade needed] [the specified ].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is face template upgrade needed] [the specified ]; otherwise, <c>false</c>.
        /// </returns>
        Task<bool> IsFaceTemplateUpgradeNeeded(string versionKey);

        /// <summary>
        /// Checks the update saved for later person identifier.
        /// </summary>
        Task CheckUpdateSavedForLaterPersonId();

        /// <summary>
        /// Checks the multiple template faces.
        /// </summary>
        Task CheckMultipleFaceTemplatesDetected();
    }
}
