using Nordetia.Windows.Tray.Services;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// Keys the suggestions workspace view stores its view state under.
    /// </summary>
    internal static class SuggestionsViewStateKeys
    {
        /// <summary>
        /// Registry key of the suggestions view's image panel width, the one the workspace view
        /// state manager names for that view.
        /// </summary>
        public const string ImagePanelWidth = WorkspaceViewStateManagerService.SUGGESTEDVIEW_REGKEY;
    }
}
