namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Values supplied at launch, read and written by other parts of the app.
    /// </summary>
    public interface IAppExecutionParametersService
    {
        /// <summary>
        /// Install campaign values available to the app at run time.
        /// </summary>
        InstallCampaignParameters CampaignParameters { get; }
        /// <summary>
        /// Settable so the detection API endpoint can be overridden at launch.
        /// </summary>
        string DetCvApiUrl { get; set; }
        /// <summary>
        /// Settable so the recognition API endpoint can be overridden at launch.
        /// </summary>
        string RecPcaApiUrl { get; set; }
        /// <summary>
        /// Path to an image file to be opened in the photo viewer.
        /// </summary>
        string PendingPhotoViewerFile { get; set; }

        /// <summary>
        /// Sets the campaign installation tag for tracking purposes.
        /// </summary>
        /// <param name="campaignTag">The campaign tag value</param>
        void SetCampaignTag(string campaignTag);

        /// <summary>
        /// Configures whether the application should be launched automatically at Windows logon.
        /// </summary>
        /// <param name="runOnStartup">True to run on startup, false to not run on startup</param>
        void SetRunOnStartup(bool runOnStartup);
    }
}
