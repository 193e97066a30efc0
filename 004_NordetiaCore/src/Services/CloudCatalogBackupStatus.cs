namespace Nordetia.Core.Services
{
    /// <summary>
    /// Current cloud catalog backup state (plain CLR type).
    /// </summary>
    public class CloudCatalogBackupStatus
    {
        /// <summary>
        /// Values are kept as strings.
        /// </summary>
        public string Status { get; set; }
        public string Activity { get; set; }
        public string LastSuccessUtc { get; set; }
        public string LastError { get; set; }
    }
}
