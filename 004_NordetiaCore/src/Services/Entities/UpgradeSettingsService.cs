/*
 * Entity service for stored upgrade settings, which adds a lookup of a single setting by its key.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities;

public class UpgradeSettingsService : GenericEntityService<UpgradeSetting, NordetiaDataContext>, IUpgradeSettingsService
{
    public UpgradeSettingsService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator) : base(dbContextScopeFactory, ambientDbContextLocator, "UpgradeSettingsService")
    {
    }

    /// <summary>
    /// Runs FindAsync on the key inside a read-only scope, and the task's result is null when no
    /// setting has that key.
    /// </summary>
    public Task<UpgradeSetting> GetUpgradeSettingWithKey(string key)
    {
        return ExecuteInReadOnlyDbContextScopeAsync(async db =>
        {
            return await db.UpgradeSettings.FindAsync(key);
        });
    }
}
