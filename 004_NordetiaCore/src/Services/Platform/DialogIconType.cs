namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Represents the icon type to be shown in a dialog.
    /// </summary>
    public enum DialogIconType
    {
        /// <summary>
        /// Show a question icon.
        /// </summary>
        Question,

        /// <summary>
        /// Show a warning icon.
        /// </summary>
        Warning
    }
}
