namespace Nordetia.ViewModels {
    /// <summary>
    /// Standard interface for any object that can host a photo details pane.
    /// </summary>
    public interface IPhotoDetailsPaneParent {

        /// <summary>
        /// Causes the photoviewer control to pull up the selected photo.
        /// </summary>
        void DisplaySelectedInPhotoViewer();
    }
}
