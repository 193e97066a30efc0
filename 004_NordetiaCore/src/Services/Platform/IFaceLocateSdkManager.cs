/*
 * Start and stop calls for the SDK services and their monitoring, plus a version query.
 */
namespace Nordetia.Core.Services.Platform
{
    public interface IFaceLocateSdkManager
    {
        void StartServices();
        void StartMonitoringServices();
        void StopMonitoringServices();
        void ShutdownServices();

        string GetSdkVersion();
    }
}
