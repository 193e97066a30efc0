/*
 * Replaces and reads the stored AR API configuration, a user id plus an API key. The parameterless
 * GenerateConfiguration builds random values and passes them to the overload. The overload removes
 * the first stored row and adds the new one in one database scope. GetArApiConfig reads the first
 * row in a read-only scope.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    public class ArApiConfigService : GenericEntityService<ArApiConfig, NordetiaDataContext>, IArApiConfigService
    {
        public ArApiConfigService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator) : base(dbContextScopeFactory, ambientDbContextLocator, "ArApiConfigService") 
        {
        }

        public Task<ArApiConfig> GenerateConfiguration()
        {
            // The user id is eight random bytes from GenerateKey plus a fixed domain suffix, and
            // the API key below is made the same way from sixteen bytes.
            var userId = string.Concat(GenerateKey(8), "@ar-users.example");
            var apiKey = GenerateKey(16);
            
            return GenerateConfiguration(userId, apiKey);
        }

        public async Task<ArApiConfig> GenerateConfiguration(string userId, string apiKey)
        {
            var newConfig = new ArApiConfig { UserId = userId, ApiKey = apiKey };
            // Removal and add run in the same scope callback. Only the first row found is removed,
            // so any further rows remain.
            await ExecuteInDbContextScopeAsync(async db =>
            {
                var existingConfig = await db.ArApiConfigs.FirstOrDefaultAsync();
                if (existingConfig != null)
                {
                    db.ArApiConfigs.Remove(existingConfig);
                }
                db.ArApiConfigs.Add(newConfig);
            });
            // The caller gets the object that was added, not a copy read back from the database.
            return newConfig;
        }

        public async Task<ArApiConfig> GetArApiConfig()
        {
            return await ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                // Returns null when no configuration has been stored.
                return await db.ArApiConfigs.FirstOrDefaultAsync();
            });
        }

        private string GenerateKey(int length)
        {
            // Bytes come from the cryptographic random generator, so each call yields new values;
            // length counts bytes, not output characters.
            var randomBytes = RandomNumberGenerator.GetBytes(length);
            return randomBytes.FormatAsHexString();
        }
    }
}
