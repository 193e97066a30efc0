/*
 * Entity service for UpgradeSetting rows, with an asynchronous lookup by string key.
 */
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public interface IUpgradeSettingsService : IEntityService<UpgradeSetting>
    {
        Task<UpgradeSetting> GetUpgradeSettingWithKey(string key);

    }
}
