namespace Nordetia.Core.Services.Sdk
{
    /// <summary>
    /// Each config exists as an SDK-shipped copy and a user-editable copy.
    /// </summary>
    public interface ISdkConfigHandlerService
    {
        /// <summary>
        /// Path to the user-editable DetCv.json
        /// </summary>
        string PathToUserDetCvConfig { get; }

        /// <summary>
        /// Path to the SDK's shipped DetCv.json
        /// </summary>
        string PathToSdkDetCvConfig { get; }

        /// <summary>
        /// Path to the user-editable RecPca.json
        /// </summary>
        string PathToUserRecPcaConfig { get; }

        /// <summary>
        /// Path to the SDK's shipped RecPca.json
        /// </summary>
        string PathToSdkRecPcaConfig { get; }

        /// <summary>
        /// Path to the user-editable low-level config
        /// </summary>
        string PathToUserLowLevelConfig { get; }

        /// <summary>
        /// Path to the SDK's shipped low-level config
        /// </summary>
        string PathToSdkLowLevelConfig { get; }

        /// <summary>
        /// Ensures configuration files exist (copies defaults if needed)
        /// </summary>
        void EnsureConfiguration();

        /// <summary>
        /// Reads the low-level config from the default location.
        /// </summary>
        LowLevelConfigModel ReadFile();

        /// <summary>
        /// Read and write take an explicit path so the user or SDK copy can be targeted.
        /// </summary>
        LowLevelConfigModel ReadFile(string filePath);
        /// <summary>
        /// Overwrites the file at the given path with the model.
        /// </summary>
        void WriteFile(LowLevelConfigModel lowLevelConfigModel, string filePath);
    }
}
