/*
 * Entity service for the Settings record: it reads settings with an optional forced reload,
 * updates them asynchronously, and derives a CPU sleep time from them.
 */
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public interface ISettingsService : IEntityService<Settings>
    {
        Settings GetSettings();
        Settings GetSettings(bool forceReload);
        Task UpdateSettings(Settings settings);
        int GetCpuSleepTime(Settings settings);
    }
}
