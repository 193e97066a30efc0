namespace Nordetia.ViewModels.Resources {
    #pragma warning disable 1591

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Nordetia.ViewModels.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string About_CopyrightLabel {
            get {
                return ResourceManager.GetString("About_CopyrightLabel", resourceCulture);
            }
        }
        
        public static string About_LicensedTo {
            get {
                return ResourceManager.GetString("About_LicensedTo", resourceCulture);
            }
        }
        
        public static string About_LicenseType_Evaluation {
            get {
                return ResourceManager.GetString("About_LicenseType_Evaluation", resourceCulture);
            }
        }
        
        public static string About_VerIDSdkVersionLabel {
            get {
                return ResourceManager.GetString("About_VerIDSdkVersionLabel", resourceCulture);
            }
        }
        
        public static string About_VersionLabel {
            get {
                return ResourceManager.GetString("About_VersionLabel", resourceCulture);
            }
        }
        
        public static string AddLibrary_Title {
            get {
                return ResourceManager.GetString("AddLibrary_Title", resourceCulture);
            }
        }
        
        public static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        public static string ChooseLicense_AnonEvalLicenseSuccess {
            get {
                return ResourceManager.GetString("ChooseLicense_AnonEvalLicenseSuccess", resourceCulture);
            }
        }
        
        public static string ChooseLicense_ExtendEvalLicenseSuccess {
            get {
                return ResourceManager.GetString("ChooseLicense_ExtendEvalLicenseSuccess", resourceCulture);
            }
        }
        
        public static string ChooseLicense_InvalidLicense {
            get {
                return ResourceManager.GetString("ChooseLicense_InvalidLicense", resourceCulture);
            }
        }
        
        public static string ChooseLicense_LicenseExpired {
            get {
                return ResourceManager.GetString("ChooseLicense_LicenseExpired", resourceCulture);
            }
        }
        
        public static string ChooseLicense_LicenseUpdated {
            get {
                return ResourceManager.GetString("ChooseLicense_LicenseUpdated", resourceCulture);
            }
        }
        
        public static string Dashboard_FaceTemplateConversionProcessRunning {
            get {
                return ResourceManager.GetString("Dashboard_FaceTemplateConversionProcessRunning", resourceCulture);
            }
        }
        
        public static string Dashboard_LicenseExpiredAlert {
            get {
                return ResourceManager.GetString("Dashboard_LicenseExpiredAlert", resourceCulture);
            }
        }
        
        public static string Dashboard_NoLicenseAlert {
            get {
                return ResourceManager.GetString("Dashboard_NoLicenseAlert", resourceCulture);
            }
        }
        
        public static string Dashboard_NoLicenseAlert_Title {
            get {
                return ResourceManager.GetString("Dashboard_NoLicenseAlert_Title", resourceCulture);
            }
        }
        
        public static string Dashboard_RebuildFaceThumbnails_Prompt {
            get {
                return ResourceManager.GetString("Dashboard_RebuildFaceThumbnails_Prompt", resourceCulture);
            }
        }
        
        public static string Dashboard_RebuildFaceThumbnails_Title {
            get {
                return ResourceManager.GetString("Dashboard_RebuildFaceThumbnails_Title", resourceCulture);
            }
        }
        
        public static string Dashboard_SupportCreateLogArchive_Prompt {
            get {
                return ResourceManager.GetString("Dashboard_SupportCreateLogArchive_Prompt", resourceCulture);
            }
        }
        
        public static string Dashboard_SupportCreateLogArchive_Prompt_Title {
            get {
                return ResourceManager.GetString("Dashboard_SupportCreateLogArchive_Prompt_Title", resourceCulture);
            }
        }
        
        public static string Dashboard_SupportCreateLogArchive_Success {
            get {
                return ResourceManager.GetString("Dashboard_SupportCreateLogArchive_Success", resourceCulture);
            }
        }
        
        public static string DataBackup_Execute_Summary {
            get {
                return ResourceManager.GetString("DataBackup_Execute_Summary", resourceCulture);
            }
        }
        
        public static string DataRestore_ArchiveFileRequired {
            get {
                return ResourceManager.GetString("DataRestore_ArchiveFileRequired", resourceCulture);
            }
        }
        
        public static string DataRestore_Execute_Summary {
            get {
                return ResourceManager.GetString("DataRestore_Execute_Summary", resourceCulture);
            }
        }
        
        public static string DataRestore_FileNotFound {
            get {
                return ResourceManager.GetString("DataRestore_FileNotFound", resourceCulture);
            }
        }
        
        public static string DataRestore_InvalidArchive {
            get {
                return ResourceManager.GetString("DataRestore_InvalidArchive", resourceCulture);
            }
        }
        
        public static string DataRestore_SelectButton_Text {
            get {
                return ResourceManager.GetString("DataRestore_SelectButton_Text", resourceCulture);
            }
        }
        
        public static string DeletePeople_ConfirmDeleteFaces {
            get {
                return ResourceManager.GetString("DeletePeople_ConfirmDeleteFaces", resourceCulture);
            }
        }
        
        public static string DeletePeople_ConfirmDeletePeople {
            get {
                return ResourceManager.GetString("DeletePeople_ConfirmDeletePeople", resourceCulture);
            }
        }
        
        public static string DeletePeople_ConfirmDeletePeopleMDOn {
            get {
                return ResourceManager.GetString("DeletePeople_ConfirmDeletePeopleMDOn", resourceCulture);
            }
        }
        
        public static string DeletePeople_ConfirmTitle {
            get {
                return ResourceManager.GetString("DeletePeople_ConfirmTitle", resourceCulture);
            }
        }
        
        public static string Dialog_LicenseCancelled {
            get {
                return ResourceManager.GetString("Dialog_LicenseCancelled", resourceCulture);
            }
        }
        
        public static string Dialog_LicenseCancelledTitle {
            get {
                return ResourceManager.GetString("Dialog_LicenseCancelledTitle", resourceCulture);
            }
        }
        
        public static string Dialog_LicenseExpired {
            get {
                return ResourceManager.GetString("Dialog_LicenseExpired", resourceCulture);
            }
        }
        
        public static string Dialog_LicenseExpiredEval {
            get {
                return ResourceManager.GetString("Dialog_LicenseExpiredEval", resourceCulture);
            }
        }
        
        public static string Dialog_LicenseExpiredHelpLabel {
            get {
                return ResourceManager.GetString("Dialog_LicenseExpiredHelpLabel", resourceCulture);
            }
        }
        
        public static string Dialog_LicenseExpiredLinkText {
            get {
                return ResourceManager.GetString("Dialog_LicenseExpiredLinkText", resourceCulture);
            }
        }
        
        public static string Dialog_LicenseExpiredTitle {
            get {
                return ResourceManager.GetString("Dialog_LicenseExpiredTitle", resourceCulture);
            }
        }
        
        public static string Dialog_LicenseRenewed {
            get {
                return ResourceManager.GetString("Dialog_LicenseRenewed", resourceCulture);
            }
        }
        
        public static string Dialog_LicenseRenewedTitle {
            get {
                return ResourceManager.GetString("Dialog_LicenseRenewedTitle", resourceCulture);
            }
        }
        
        public static string Execute_ExistingIntendedAction_Body {
            get {
                return ResourceManager.GetString("Execute_ExistingIntendedAction_Body", resourceCulture);
            }
        }
        
        public static string Export_Thumbnails_Title_Warning {
            get {
                return ResourceManager.GetString("Export_Thumbnails_Title_Warning", resourceCulture);
            }
        }
        
        public static string FaceGalleryItem_IsFavFaceTooltip {
            get {
                return ResourceManager.GetString("FaceGalleryItem_IsFavFaceTooltip", resourceCulture);
            }
        }
        
        public static string FaceGalleryItem_IsMainFaceTooltop {
            get {
                return ResourceManager.GetString("FaceGalleryItem_IsMainFaceTooltop", resourceCulture);
            }
        }
        
        public static string FaceGalleryItem_SetFavFaceTooltip {
            get {
                return ResourceManager.GetString("FaceGalleryItem_SetFavFaceTooltip", resourceCulture);
            }
        }
        
        public static string FaceGalleryItem_SetMainFaceTooltop {
            get {
                return ResourceManager.GetString("FaceGalleryItem_SetMainFaceTooltop", resourceCulture);
            }
        }
        
        public static string FeatureUnavailablePrompt_Message {
            get {
                return ResourceManager.GetString("FeatureUnavailablePrompt_Message", resourceCulture);
            }
        }
        
        public static string FeatureUnavailablePrompt_Title {
            get {
                return ResourceManager.GetString("FeatureUnavailablePrompt_Title", resourceCulture);
            }
        }
        
        public static string Image_Sort_Date {
            get {
                return ResourceManager.GetString("Image_Sort_Date", resourceCulture);
            }
        }
        
        public static string Image_Sort_Filename {
            get {
                return ResourceManager.GetString("Image_Sort_Filename", resourceCulture);
            }
        }
        
        public static string ImageExport_FolderPath_Required {
            get {
                return ResourceManager.GetString("ImageExport_FolderPath_Required", resourceCulture);
            }
        }
        
        public static string ImageExport_InvalidDirectoryPath {
            get {
                return ResourceManager.GetString("ImageExport_InvalidDirectoryPath", resourceCulture);
            }
        }
        
        public static string ImageExport_LibraryPathSelected_Error {
            get {
                return ResourceManager.GetString("ImageExport_LibraryPathSelected_Error", resourceCulture);
            }
        }
        
        public static string ImageExport_SelectButton_Text {
            get {
                return ResourceManager.GetString("ImageExport_SelectButton_Text", resourceCulture);
            }
        }
        
        public static string ImportData_Execute_Cancelled {
            get {
                return ResourceManager.GetString("ImportData_Execute_Cancelled", resourceCulture);
            }
        }
        
        public static string ImportData_Execute_ConfirmCancel {
            get {
                return ResourceManager.GetString("ImportData_Execute_ConfirmCancel", resourceCulture);
            }
        }
        
        public static string ImportData_Execute_Summary {
            get {
                return ResourceManager.GetString("ImportData_Execute_Summary", resourceCulture);
            }
        }
        
        public static string ImportData_Execute_UnexpectedError {
            get {
                return ResourceManager.GetString("ImportData_Execute_UnexpectedError", resourceCulture);
            }
        }
        
        public static string ImportData_Jalrolia_ChooseFolderDialog_Title {
            get {
                return ResourceManager.GetString("ImportData_Jalrolia_ChooseFolderDialog_Title", resourceCulture);
            }
        }
        
        public static string ImportData_Jalrolia_ScanResultSummary {
            get {
                return ResourceManager.GetString("ImportData_Jalrolia_ScanResultSummary", resourceCulture);
            }
        }
        
        public static string ImportData_Jalrolia_SelectPath {
            get {
                return ResourceManager.GetString("ImportData_Jalrolia_SelectPath", resourceCulture);
            }
        }
        
        public static string ImportData_Jalrolia_Summary {
            get {
                return ResourceManager.GetString("ImportData_Jalrolia_Summary", resourceCulture);
            }
        }
        
        public static string ImportData_JalroliaExecute_Failures {
            get {
                return ResourceManager.GetString("ImportData_JalroliaExecute_Failures", resourceCulture);
            }
        }
        
        public static string ImportData_JalroliaExecute_Progress {
            get {
                return ResourceManager.GetString("ImportData_JalroliaExecute_Progress", resourceCulture);
            }
        }
        
        public static string ImportData_Invalid_Library {
            get {
                return ResourceManager.GetString("ImportData_Invalid_Library", resourceCulture);
            }
        }
        
        public static string ImportData_Invalid_Library_Dialog_Title {
            get {
                return ResourceManager.GetString("ImportData_Invalid_Library_Dialog_Title", resourceCulture);
            }
        }
        
        public static string ImportData_Invalid_Library_Jalrolia_NoExportFile {
            get {
                return ResourceManager.GetString("ImportData_Invalid_Library_Jalrolia_NoExportFile", resourceCulture);
            }
        }
        
        public static string ImportData_Invalid_Library_NotJalrolia_Library {
            get {
                return ResourceManager.GetString("ImportData_Invalid_Library_NotJalrolia_Library", resourceCulture);
            }
        }
        
        public static string ImportData_NoUNCPaths {
            get {
                return ResourceManager.GetString("ImportData_NoUNCPaths", resourceCulture);
            }
        }
        
        public static string ImportData_Screen1_ImportFB {
            get {
                return ResourceManager.GetString("ImportData_Screen1_ImportFB", resourceCulture);
            }
        }
        
        public static string ImportData_Screen1_ImportOther {
            get {
                return ResourceManager.GetString("ImportData_Screen1_ImportOther", resourceCulture);
            }
        }
        
        public static string LibraryScanRules_Title {
            get {
                return ResourceManager.GetString("LibraryScanRules_Title", resourceCulture);
            }
        }
        
        public static string LibraryScanRules_UnableToSave {
            get {
                return ResourceManager.GetString("LibraryScanRules_UnableToSave", resourceCulture);
            }
        }
        
        public static string LicenceType_Eval {
            get {
                return ResourceManager.GetString("LicenceType_Eval", resourceCulture);
            }
        }
        
        public static string LicenseReminder_Eval_Expired {
            get {
                return ResourceManager.GetString("LicenseReminder_Eval_Expired", resourceCulture);
            }
        }
        
        public static string LicenseReminder_LinkText1 {
            get {
                return ResourceManager.GetString("LicenseReminder_LinkText1", resourceCulture);
            }
        }
        
        public static string LicenseType_ExtendedEval {
            get {
                return ResourceManager.GetString("LicenseType_ExtendedEval", resourceCulture);
            }
        }
        
        public static string LicenseType_Free {
            get {
                return ResourceManager.GetString("LicenseType_Free", resourceCulture);
            }
        }
        
        public static string LicenseType_Full {
            get {
                return ResourceManager.GetString("LicenseType_Full", resourceCulture);
            }
        }
        
        public static string LicenseType_Lite {
            get {
                return ResourceManager.GetString("LicenseType_Lite", resourceCulture);
            }
        }
        
        public static string LicenseType_Unknown {
            get {
                return ResourceManager.GetString("LicenseType_Unknown", resourceCulture);
            }
        }
        
        public static string NavMenu_Faces {
            get {
                return ResourceManager.GetString("NavMenu_Faces", resourceCulture);
            }
        }
        
        public static string NavMenu_People {
            get {
                return ResourceManager.GetString("NavMenu_People", resourceCulture);
            }
        }
        
        public static string NavMenu_People_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_People_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_PeopleDetails_Faces_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_PeopleDetails_Faces_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_PeopleDetails_Images_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_PeopleDetails_Images_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_Photos {
            get {
                return ResourceManager.GetString("NavMenu_Photos", resourceCulture);
            }
        }
        
        public static string NavMenu_PhotoViewer_Faces_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_PhotoViewer_Faces_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_PhotoViewer_Info_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_PhotoViewer_Info_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_SavedForLater {
            get {
                return ResourceManager.GetString("NavMenu_SavedForLater", resourceCulture);
            }
        }
        
        public static string NavMenu_SavedForLater_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_SavedForLater_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_Search_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_Search_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_SearchIcon {
            get {
                return ResourceManager.GetString("NavMenu_SearchIcon", resourceCulture);
            }
        }
        
        public static string NavMenu_SearchIcon_Dark {
            get {
                return ResourceManager.GetString("NavMenu_SearchIcon_Dark", resourceCulture);
            }
        }
        
        public static string NavMenu_SearchIcon_Selected {
            get {
                return ResourceManager.GetString("NavMenu_SearchIcon_Selected", resourceCulture);
            }
        }
        
        public static string NavMenu_SettingIcon {
            get {
                return ResourceManager.GetString("NavMenu_SettingIcon", resourceCulture);
            }
        }
        
        public static string NavMenu_SettingIcon_Dark {
            get {
                return ResourceManager.GetString("NavMenu_SettingIcon_Dark", resourceCulture);
            }
        }
        
        public static string NavMenu_SettingIcon_Selected {
            get {
                return ResourceManager.GetString("NavMenu_SettingIcon_Selected", resourceCulture);
            }
        }
        
        public static string NavMenu_Settings_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_Settings_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_Suggested {
            get {
                return ResourceManager.GetString("NavMenu_Suggested", resourceCulture);
            }
        }
        
        public static string NavMenu_Suggestions_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_Suggestions_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_Unidentified_Tooltip {
            get {
                return ResourceManager.GetString("NavMenu_Unidentified_Tooltip", resourceCulture);
            }
        }
        
        public static string NavMenu_Unknown {
            get {
                return ResourceManager.GetString("NavMenu_Unknown", resourceCulture);
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        public static string NoInternet_AlertMessage {
            get {
                return ResourceManager.GetString("NoInternet_AlertMessage", resourceCulture);
            }
        }
        
        public static string People_Sort_Alphabetical {
            get {
                return ResourceManager.GetString("People_Sort_Alphabetical", resourceCulture);
            }
        }
        
        public static string People_Sort_Popularity {
            get {
                return ResourceManager.GetString("People_Sort_Popularity", resourceCulture);
            }
        }
        
        public static string People_Title {
            get {
                return ResourceManager.GetString("People_Title", resourceCulture);
            }
        }
        
        public static string PeopleDetails_ImageGallery_DeletedImageRefresh_Notification {
            get {
                return ResourceManager.GetString("PeopleDetails_ImageGallery_DeletedImageRefresh_Notification", resourceCulture);
            }
        }
        
        public static string PersonEditName_DuplicateName {
            get {
                return ResourceManager.GetString("PersonEditName_DuplicateName", resourceCulture);
            }
        }
        
        public static string PhotoViewer_Image_NoLongerAvailable {
            get {
                return ResourceManager.GetString("PhotoViewer_Image_NoLongerAvailable", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_AssociatedKeywordMultiPhoto_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_AssociatedKeywordMultiPhoto_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_AssociatedKeywordSinglePhoto_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_AssociatedKeywordSinglePhoto_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Date_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Date_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_DateAndTime_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_DateAndTime_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_EditAllPhotos_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_EditAllPhotos_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Empty_Location_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Empty_Location_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_EnterADate_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_EnterADate_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_EnterADescription_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_EnterADescription_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_EnterALocation_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_EnterALocation_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_EnterATitle_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_EnterATitle_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_MultipleDates_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_MultipleDates_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_MultipleDescriptions_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_MultipleDescriptions_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_MultipleLocations_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_MultipleLocations_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_MultipleTitles_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_MultipleTitles_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_TagNPhotos_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_TagNPhotos_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_People_Tab {
            get {
                return ResourceManager.GetString("PhotoViewer_People_Tab", resourceCulture);
            }
        }
        
        public static string PhotoViewer_Tags_Tab {
            get {
                return ResourceManager.GetString("PhotoViewer_Tags_Tab", resourceCulture);
            }
        }
        
        public static string Registration_SelectLicenseFile {
            get {
                return ResourceManager.GetString("Registration_SelectLicenseFile", resourceCulture);
            }
        }
        
        public static string RequiresMetadataWritingEnabledPrompt_Message {
            get {
                return ResourceManager.GetString("RequiresMetadataWritingEnabledPrompt_Message", resourceCulture);
            }
        }
        
        public static string Search_Export_NoSearchResults {
            get {
                return ResourceManager.GetString("Search_Export_NoSearchResults", resourceCulture);
            }
        }
        
        public static string Search_Export_NoSelectedItems {
            get {
                return ResourceManager.GetString("Search_Export_NoSelectedItems", resourceCulture);
            }
        }
        
        public static string Search_FolderPicker_InvalidFolderSelection {
            get {
                return ResourceManager.GetString("Search_FolderPicker_InvalidFolderSelection", resourceCulture);
            }
        }
        
        public static string Search_FolderPicker_Placeholder {
            get {
                return ResourceManager.GetString("Search_FolderPicker_Placeholder", resourceCulture);
            }
        }
        
        public static string Search_FolderPickerDialog_Title {
            get {
                return ResourceManager.GetString("Search_FolderPickerDialog_Title", resourceCulture);
            }
        }
        
        public static string Search_MyPhotos {
            get {
                return ResourceManager.GetString("Search_MyPhotos", resourceCulture);
            }
        }
        
        public static string Search_Title {
            get {
                return ResourceManager.GetString("Search_Title", resourceCulture);
            }
        }
        
        public static string Settings_AddLibrary_ImportJalrolia_Confirm_Message {
            get {
                return ResourceManager.GetString("Settings_AddLibrary_ImportJalrolia_Confirm_Message", resourceCulture);
            }
        }
        
        public static string Settings_AddLibrary_ImportJalrolia_Confirm_Title {
            get {
                return ResourceManager.GetString("Settings_AddLibrary_ImportJalrolia_Confirm_Title", resourceCulture);
            }
        }
        
        public static string Settings_Exclude {
            get {
                return ResourceManager.GetString("Settings_Exclude", resourceCulture);
            }
        }
        
        public static string Settings_ExportImageMetadata_Prompt {
            get {
                return ResourceManager.GetString("Settings_ExportImageMetadata_Prompt", resourceCulture);
            }
        }
        
        public static string Settings_ExportImageMetadata_Prompt_Title {
            get {
                return ResourceManager.GetString("Settings_ExportImageMetadata_Prompt_Title", resourceCulture);
            }
        }
        
        public static string Settings_ExportNamesAsKeywords_Prompt {
            get {
                return ResourceManager.GetString("Settings_ExportNamesAsKeywords_Prompt", resourceCulture);
            }
        }
        
        public static string Settings_ExportNamesAsKeywords_Prompt_Title {
            get {
                return ResourceManager.GetString("Settings_ExportNamesAsKeywords_Prompt_Title", resourceCulture);
            }
        }
        
        public static string Settings_Include {
            get {
                return ResourceManager.GetString("Settings_Include", resourceCulture);
            }
        }
        
        public static string Settings_RegenerateClusters_UpgradeJobNotRun {
            get {
                return ResourceManager.GetString("Settings_RegenerateClusters_UpgradeJobNotRun", resourceCulture);
            }
        }
        
        public static string Settings_RegenerateClustersAndSuggestionsPrompt {
            get {
                return ResourceManager.GetString("Settings_RegenerateClustersAndSuggestionsPrompt", resourceCulture);
            }
        }
        
        public static string Settings_RegenerateClustersAndSuggestionsTitle {
            get {
                return ResourceManager.GetString("Settings_RegenerateClustersAndSuggestionsTitle", resourceCulture);
            }
        }
        
        public static string Settings_RegenerateFaceThumbnailsPrompt {
            get {
                return ResourceManager.GetString("Settings_RegenerateFaceThumbnailsPrompt", resourceCulture);
            }
        }
        
        public static string Settings_RegenerateFaceThumbnailsTitle {
            get {
                return ResourceManager.GetString("Settings_RegenerateFaceThumbnailsTitle", resourceCulture);
            }
        }
        
        public static string Settings_Title {
            get {
                return ResourceManager.GetString("Settings_Title", resourceCulture);
            }
        }
        
        public static string Settings_UpgradeFaceTemplate_NewVersion_Frame {
            get {
                return ResourceManager.GetString("Settings_UpgradeFaceTemplate_NewVersion_Frame", resourceCulture);
            }
        }
        
        public static string Splash_LoadingStep0 {
            get {
                return ResourceManager.GetString("Splash_LoadingStep0", resourceCulture);
            }
        }
        
        public static string Splash_LoadingStep1 {
            get {
                return ResourceManager.GetString("Splash_LoadingStep1", resourceCulture);
            }
        }
        
        public static string Splash_LoadingStep2 {
            get {
                return ResourceManager.GetString("Splash_LoadingStep2", resourceCulture);
            }
        }
        
        public static string Splash_LoadingStep3 {
            get {
                return ResourceManager.GetString("Splash_LoadingStep3", resourceCulture);
            }
        }
        
        public static string Splash_LoadingStep4 {
            get {
                return ResourceManager.GetString("Splash_LoadingStep4", resourceCulture);
            }
        }
        
        public static string Suggested_Navigate_ExistingIntendedAction_Body {
            get {
                return ResourceManager.GetString("Suggested_Navigate_ExistingIntendedAction_Body", resourceCulture);
            }
        }
        
        public static string Suggested_Navigate_ExistingIntendedAction_Title {
            get {
                return ResourceManager.GetString("Suggested_Navigate_ExistingIntendedAction_Title", resourceCulture);
            }
        }
        
        public static string Suggested_Title {
            get {
                return ResourceManager.GetString("Suggested_Title", resourceCulture);
            }
        }
        
        public static string Task_Export_Thumbnails_Library_Folder {
            get {
                return ResourceManager.GetString("Task_Export_Thumbnails_Library_Folder", resourceCulture);
            }
        }
        
        public static string Unknown_Title {
            get {
                return ResourceManager.GetString("Unknown_Title", resourceCulture);
            }
        }
        
        public static string UnsupportedFiletypeRotationPrompt_Message {
            get {
                return ResourceManager.GetString("UnsupportedFiletypeRotationPrompt_Message", resourceCulture);
            }
        }
        
        public static string UpdateCheckDialog_AlreadyHaveLatest_Body {
            get {
                return ResourceManager.GetString("UpdateCheckDialog_AlreadyHaveLatest_Body", resourceCulture);
            }
        }
        
        public static string UpdateCheckDialog_DeleteAllSavedForLater_Body {
            get {
                return ResourceManager.GetString("UpdateCheckDialog_DeleteAllSavedForLater_Body", resourceCulture);
            }
        }
        
        public static string UpdateCheckDialog_Failure_Body {
            get {
                return ResourceManager.GetString("UpdateCheckDialog_Failure_Body", resourceCulture);
            }
        }
        
        public static string UpdateCheckDialog_NewVersion_Body {
            get {
                return ResourceManager.GetString("UpdateCheckDialog_NewVersion_Body", resourceCulture);
            }
        }
        
        public static string UpdateCheckDialog_SaveAllForLater_Body {
            get {
                return ResourceManager.GetString("UpdateCheckDialog_SaveAllForLater_Body", resourceCulture);
            }
        }
        
        public static string UpdateFaceTemplate_NewVersion {
            get {
                return ResourceManager.GetString("UpdateFaceTemplate_NewVersion", resourceCulture);
            }
        }
        
        public static string Validation_DeleteLibrary_Confirm {
            get {
                return ResourceManager.GetString("Validation_DeleteLibrary_Confirm", resourceCulture);
            }
        }
        
        public static string Validation_EmptyFolderPathError {
            get {
                return ResourceManager.GetString("Validation_EmptyFolderPathError", resourceCulture);
            }
        }
        
        public static string Validation_InvalidFolderPath {
            get {
                return ResourceManager.GetString("Validation_InvalidFolderPath", resourceCulture);
            }
        }
        
        public static string Welcome_DuplicateEmail_Text {
            get {
                return ResourceManager.GetString("Welcome_DuplicateEmail_Text", resourceCulture);
            }
        }
        
        public static string Welcome_EmailAddress_Failed_Text {
            get {
                return ResourceManager.GetString("Welcome_EmailAddress_Failed_Text", resourceCulture);
            }
        }
        
        public static string Welcome_EmailAddress_Failed_Text1 {
            get {
                return ResourceManager.GetString("Welcome_EmailAddress_Failed_Text1", resourceCulture);
            }
        }
        
        public static string Welcome_Error_Text {
            get {
                return ResourceManager.GetString("Welcome_Error_Text", resourceCulture);
            }
        }
        
        public static string Welcome_InvalidCode_Text {
            get {
                return ResourceManager.GetString("Welcome_InvalidCode_Text", resourceCulture);
            }
        }
        
        public static string Welcome_NoLicenses_Text {
            get {
                return ResourceManager.GetString("Welcome_NoLicenses_Text", resourceCulture);
            }
        }
        
        public static string Welcome_NoValidLicences_Text {
            get {
                return ResourceManager.GetString("Welcome_NoValidLicences_Text", resourceCulture);
            }
        }
        
        public static string Welcome_RegistrationCode_Failed_Text {
            get {
                return ResourceManager.GetString("Welcome_RegistrationCode_Failed_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_Advertising_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_Advertising_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_Affiliate_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_Affiliate_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_BlogArticle_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_BlogArticle_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_Download_Site {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_Download_Site", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_FriendReferral_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_FriendReferral_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_Google_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_Google_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_JAlbum_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_JAlbum_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_NonGoogleEngine_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_NonGoogleEngine_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_RadioTv_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_RadioTv_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_SocialMedia_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_SocialMedia_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_SolteNiaEmail_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_SolteNiaEmail_Text", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
