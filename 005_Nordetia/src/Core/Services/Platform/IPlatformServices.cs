using Nordetia.CrossCutting.Services.Navigation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Windows;
using FontAwesome.WPF;
using Nordetia.Common.Ui.Messages;

namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Provides access to platform-specific API calls (e.g. filesystem API)
    /// </summary>
    public interface IPlatformServices
    {
        double ApplicationContentWidth { get; }
        double ApplicationContentHeight { get; }

        /// <summary>
        /// Path to the local data folder (WPF: User Roaming directory)
        /// </summary>
        string LocalDataFolder { get; }

        /// <summary>
        /// Path to the SDK
        /// </summary>
        string SdkFolder { get; }

        /// <summary>
        /// Path to the Licensing SDK
        /// </summary>
        string LicensingSdkFolder { get; }

        /// <summary>
        /// Path to the CV SDK
        /// </summary>
        string CvSdkFolder { get; }

        string ApplicationVersion { get; }


        void ShowApp();

        /// <summary>
        /// Opens a directory picker and returns a strongly typed results object containing
        /// returned from the directory picker.
        /// </summary>
        /// <param name="dialogOptions"></param>
        /// <returns></returns>
        FolderPickerDialogResult OpenDirectoryPicker(FolderPickerDialogOptions dialogOptions);

        /// <summary>
        /// Opens a file picker and returns a strongly typed results object containing the 
        /// returned from the directory picker.
        /// </summary>
        /// <param name="dialogOptions"></param>
        /// <returns></returns>
        FilePickerDialogResult OpenFilePicker(FilePickerDialogOptions dialogOptions);

        byte[] GetSoftwareId(string caption = null);

        void StartHardwareIdProbeTimer();
        bool CheckIfLicenseFileExists();

        /// <summary>
        /// Performs a restar of the installation process
        /// </summary>
        void RestartInstallationProcess();

        /// <summary>
        /// Returns the desktop bounds, typically used to test whether the WPF screen is within desktop bounds.
        /// </summary>
        /// <returns></returns>
        Rect GetDesktopBounds();

        /// <summary>
        /// Obtains the version string of the findface/facelocate/licensing platform sdk
        /// returned from the activation key.
        /// </summary>
        /// <returns></returns>
        string GetSdkVersion();

        /// <summary>
        /// Launches the first run wizard that guides the user through some mandatory
        /// setup steps upon initial install.
        ///
        /// Will also attempt to set a flag in the apptasknotifier key to indicate
        /// that first run has already been launched.
        /// </summary>
        void LaunchFirstRunWizard();

        /// <summary>
        /// Attempts to set the first run key (version agnostic)
        /// </summary>
        void SetFirstRunKey();

        } 
        
    /// <summary>
    /// Parameters for campaign tracking when the product is installed via a package (e.g. select installs)
    /// </summary>
    public class InstallCampaignParameters
    {
        /// <summary>
        /// All four are plain settable strings that stay null until assigned. Nothing here requires
        /// any of them to be present or non-empty.
        /// </summary>
        public string Campaign { get; set; }
        public string Source { get; set; }
        public string PubId { get; set; }
        public string TemplateId { get; set; }
    }

    /// <summary>
    /// Contains strongly typed results from the task windows access service file picker
    /// </summary>
    public class FilePickerDialogResult
    {
        /// <summary>
        /// Replicates the enum type DialogResult
        /// </summary>
        public DialogResult DialogResult { get; set; }
        /// <summary>
        /// The file or folder path returned from the OpenFileDialog. (Single selection only)
        /// </summary>
        public string SelectedPath { get; set; }
    }

    /// <summary>
    /// Describes a file extension filter set for the task windows access service file picker
    /// </summary>
    public class FileTypeFilter
    {
        /// <summary>
        /// Both values are unchecked strings. How ExtensionList is interpreted is left to the code
        /// that opens the picker.
        /// </summary>
        public string DisplayName { get; set; }
        public string ExtensionList { get; set; }
    }

    /// <summary>
    /// Describes the options available for the task windows access service folder picker
    /// </summary>
    public class FolderPickerDialogOptions
    {
        /// <summary>
        /// The dialog title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Allows the initial setting of the directory the dialog is referencing. 
        /// Useful to be able to set this to a know location.
        /// </summary>
        public string InitialDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// <summary>
    /// Describes the options available for the task windows access service file picker
    /// </summary>
    public class FilePickerDialogOptions : FolderPickerDialogOptions
    {
        /// <summary>
        /// A list of file type filters to be used in the file picker
        /// </summary>
        public List<FileTypeFilter> FileTypeFilters { get; set; }

        #region Constructors

        /// <summary>
        /// FileTypeFilters starts as an empty list rather than null, so filters can be added
        /// straight away. It is still settable, so a caller can replace it with null. The inherited
        /// InitialDirectory default is read from the environment each time an instance is created,
        /// and Title stays null unless set.
        /// </summary>
        public FilePickerDialogOptions()
        {
            this.FileTypeFilters = new List<FileTypeFilter>();
        }

        #endregion

    }

    /// <summary>
    /// Messenger parameters for the license expiry reminder view.
    /// </summary>
    public class LicenseExpiryReminderViewModelParameters
    {
        /// <summary>
        /// The describing license expiry message (can be rich html)
        /// </summary>
        public string BodyText { get; set; }
        /// <summary>
        /// The text on the link
        /// </summary>
        public string LicenseDialogLinkText { get; set; }

        /// <summary>
        /// The location to be navigated to when a user views their license expiry reminder notification.
        /// </summary>
        public LicenseExpiryReminderLinkDestinaton LinkDestinaton { get; set; }

    }
}
