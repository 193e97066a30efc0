namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Represents the result of a user decision in a dialog.
    /// </summary>
    public enum DialogResult
    {
        /// <summary>
        /// User clicked OK.
        /// </summary>
        OK,

        /// <summary>
        /// User clicked Yes.
        /// </summary>
        Yes,

        /// <summary>
        /// User clicked No.
        /// </summary>
        No,

        /// <summary>
        /// User cancelled the dialog.
        /// </summary>
        Cancel,

        /// <summary>
        /// User clicked OK and asked for a scan.
        /// </summary>
        OkScan
    }
}
