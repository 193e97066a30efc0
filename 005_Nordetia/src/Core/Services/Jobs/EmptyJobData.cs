namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Contains an empty JSON object
    /// </summary>
    public class EmptyJobData
    {
    }
}
