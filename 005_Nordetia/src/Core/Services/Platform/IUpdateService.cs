/*
 * Update queries; availability is a nullable bool, so null must be handled.
 */
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Platform
{
    public interface IUpdateService
    {
        Task<bool?> IsUpdateAvailable();
        Task<string> GetLatestInstallerUrl();
    }
}
