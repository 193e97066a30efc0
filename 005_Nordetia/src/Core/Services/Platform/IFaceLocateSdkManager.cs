/*
 * Controls an SDK's services: start, start and stop monitoring, shut down, and report its version.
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
