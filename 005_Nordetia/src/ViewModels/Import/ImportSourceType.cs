namespace Nordetia.ViewModels.Import
{
    /// <summary>
    /// Import sources; Jalrolia has its own import job type.
    /// </summary>
    public enum ImportSourceType
    {
        Jalrolia,
        Other
    }
}
