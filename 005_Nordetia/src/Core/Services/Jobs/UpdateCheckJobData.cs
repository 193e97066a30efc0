namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Data passed to the update check job
    /// </summary>
    public class UpdateCheckJobData
    {
    }
}
