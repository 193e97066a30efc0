/*
 * Produces an ArApiConfig either by default or from a given user id and API key, or fetches the
 * current one.
 */
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public interface IArApiConfigService
    {
        Task<ArApiConfig> GenerateConfiguration();
        Task<ArApiConfig> GenerateConfiguration(string userId, string apiKey);
        Task<ArApiConfig> GetArApiConfig();
    }
}
