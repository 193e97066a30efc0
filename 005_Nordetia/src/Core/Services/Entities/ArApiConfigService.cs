/*
 * Keeps one stored API configuration: it builds a user id and key from cryptographic random bytes,
 * swaps out any existing record for the new one inside a database context scope, and reads the
 * first record back through a read-only scope. The parameterless generator only makes the values
 * and passes them to the overload that does the swap.
 */
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services.Interfaces.Entities;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class ArApiConfigService : GenericEntityService<ArApiConfig, NordetiaDataContext>, IArApiConfigService
    {
        public Task<ArApiConfig> GenerateConfiguration()
        {
            // The user id is eight random bytes formatted by FormatAsHexString, followed by a
            // fixed resource string.
            var userId = GenerateRandomAlphaNumericString(8) + global::StringTable.StringTable.GetResourceString(120958);
            var apiKey = GenerateRandomAlphaNumericString(16);
            return GenerateConfiguration(userId, apiKey);
        }

        public async Task<ArApiConfig> GenerateConfiguration(string userId, string apiKey)
        {
            var newConfig = new ArApiConfig { UserId = userId, ApiKey = apiKey };

            await ExecuteInDbContextScopeAsync(async context =>
            {
                // Only the first existing row is removed, so each call replaces one prior
                // configuration.
                var existingConfig = await context.ArApiConfigs.FirstOrDefaultAsync();
                if (existingConfig != null)
                {
                    context.ArApiConfigs.Remove(existingConfig);
                }
                context.ArApiConfigs.Add(newConfig);
            });

            // Returns the instance added to the context, not one reloaded from storage.
            return newConfig;
        }

        public async Task<ArApiConfig> GetArApiConfig()
        {
            return await ExecuteInReadOnlyDbContextScopeAsync(async context =>
            {
                // Gives null when no configuration is stored.
                var config = await context.ArApiConfigs.FirstOrDefaultAsync();
                return config;
            });
        }

        private string GenerateRandomAlphaNumericString(int length)
        {
            var randomBytes = new byte[length];
            // The generator is disposed as soon as the array is filled.
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(randomBytes);
            }

            var result = randomBytes.FormatAsHexString();
            return result;
        }
    }
}
