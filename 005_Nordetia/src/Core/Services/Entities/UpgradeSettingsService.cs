using System.Threading.Tasks;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities;

/// <summary>
/// The service for accesing the upgradeSettings data table and user data
/// </summary>
/// <seealso cref="Nordetia.Core.Services.Entities.GenericEntityService{Nordetia.Repository.Models.UpgradeSetting, Nordetia.Repository.NordetiaDataContext}"/>
public class UpgradeSettingsService : GenericEntityService<UpgradeSetting, NordetiaDataContext>, IUpgradeSettingsService
{
    /// <summary>
    /// Retrieves the setting with the specified key
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns>UpgradeSetting requested or null if not found</returns>
    public Task<UpgradeSetting> GetUpgradeSettingWithKey(string key)
    {
        // FindAsync looks up by primary key, so the key must match the entity's key type; a
        // missing key yields null rather than throwing.
        var task = ExecuteInReadOnlyDbContextScopeAsync(
            async (dbContext) => (await dbContext.UpgradeSettings.FindAsync(key)));

        // The task is returned without awaiting, so exceptions from the scope surface to the
        // caller when it awaits.
        return task;
    }
}
