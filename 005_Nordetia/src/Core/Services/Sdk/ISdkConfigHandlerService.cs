/*
 * Handles SDK configuration: reads a LowLevelConfigModel from a default or given path, writes one
 * to a path, and exposes paired user and SDK paths for three configuration kinds.
 */
namespace Nordetia.Core.Services.Sdk
{
    public interface ISdkConfigHandlerService
    {
        void EnsureConfiguration();
        LowLevelConfigModel ReadFile();
        LowLevelConfigModel ReadFile(string filePath);
        void WriteFile(LowLevelConfigModel lowLevelConfigModel, string filePath);

        string PathToUserDetCvConfig { get; }
        string PathToSdkDetCvConfig { get; }
        string PathToUserRecPcaConfig { get; }
        string PathToSdkRecPcaConfig { get; }
        string PathToUserLowLevelConfig { get; }
        string PathToSdkLowLevelConfig { get; }



    }
}
