namespace Nordetia.Core.Services
{
    public class ImageFileManagerServiceOptions
    {
        /// <summary>
        /// Defaults to true, so callers must turn progress reporting off explicitly.
        /// </summary>
        public bool ReportTask { get; set; } = true;
        public bool ForceUpdate { get; set; } = false;
    }
}
