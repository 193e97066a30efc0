namespace Nordetia.Windows.Tray.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Nordetia.Windows.Tray.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string About_Developers_Label {
            get {
                return ResourceManager.GetString("About_Developers_Label", resourceCulture);
            }
        }
        
        public static string About_VisitWebsite {
            get {
                return ResourceManager.GetString("About_VisitWebsite", resourceCulture);
            }
        }
        
        public static string About_WebsiteLink {
            get {
                return ResourceManager.GetString("About_WebsiteLink", resourceCulture);
            }
        }
        
        public static string AddManualFace_Title {
            get {
                return ResourceManager.GetString("AddManualFace_Title", resourceCulture);
            }
        }
        
        public static string AddManualFace_Tooltip {
            get {
                return ResourceManager.GetString("AddManualFace_Tooltip", resourceCulture);
            }
        }
        
        public static string AllViews_LetsGetStarted_NoFaces_Instruction1 {
            get {
                return ResourceManager.GetString("AllViews_LetsGetStarted_NoFaces_Instruction1", resourceCulture);
            }
        }
        
        public static string AllViews_LetsGetStarted_NoFaces_Instruction2 {
            get {
                return ResourceManager.GetString("AllViews_LetsGetStarted_NoFaces_Instruction2", resourceCulture);
            }
        }
        
        public static string AllViews_LetsGetStarted_NoFaces_Instruction3 {
            get {
                return ResourceManager.GetString("AllViews_LetsGetStarted_NoFaces_Instruction3", resourceCulture);
            }
        }
        
        public static string App_QuitPrompt {
            get {
                return ResourceManager.GetString("App_QuitPrompt", resourceCulture);
            }
        }
        
        public static string App_Title {
            get {
                return ResourceManager.GetString("App_Title", resourceCulture);
            }
        }
        
        public static string ApplyAll {
            get {
                return ResourceManager.GetString("ApplyAll", resourceCulture);
            }
        }
        
        public static string ApplyOthers {
            get {
                return ResourceManager.GetString("ApplyOthers", resourceCulture);
            }
        }
        
        public static string BatchTagWindowTitle {
            get {
                return ResourceManager.GetString("BatchTagWindowTitle", resourceCulture);
            }
        }
        
        public static string Button_Clear {
            get {
                return ResourceManager.GetString("Button_Clear", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string Clear_Filter {
            get {
                return ResourceManager.GetString("Clear_Filter", resourceCulture);
            }
        }
        
        public static string Clear_Search {
            get {
                return ResourceManager.GetString("Clear_Search", resourceCulture);
            }
        }
        
        public static string ClearFilter {
            get {
                return ResourceManager.GetString("ClearFilter", resourceCulture);
            }
        }
        
        public static string CountPane_DisplayWithTotal_StringFormat {
            get {
                return ResourceManager.GetString("CountPane_DisplayWithTotal_StringFormat", resourceCulture);
            }
        }
        
        public static string CountPane_PaginatedDisplayWithTotal_Start {
            get {
                return ResourceManager.GetString("CountPane_PaginatedDisplayWithTotal_Start", resourceCulture);
            }
        }
        
        public static string CountPane_PaginatedDisplayWithTotal_StringFormat {
            get {
                return ResourceManager.GetString("CountPane_PaginatedDisplayWithTotal_StringFormat", resourceCulture);
            }
        }
        
        public static string Dashboard_CalculatingTimeRemaining {
            get {
                return ResourceManager.GetString("Dashboard_CalculatingTimeRemaining", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_About {
            get {
                return ResourceManager.GetString("Dashboard_Menu_About", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_CheckUpdate {
            get {
                return ResourceManager.GetString("Dashboard_Menu_CheckUpdate", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Close {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Close", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Delete_Save_For_Later {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Delete_Save_For_Later", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Diagnostics {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Diagnostics", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Edit {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Edit", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Edit_Unknown {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Edit_Unknown", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Export_Identifying_Thumbnails {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Export_Identifying_Thumbnails", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_File {
            get {
                return ResourceManager.GetString("Dashboard_Menu_File", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Help {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Help", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Import_Jalrolia {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Import_Jalrolia", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Licensing {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Licensing", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_RawHeic {
            get {
                return ResourceManager.GetString("Dashboard_Menu_RawHeic", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_RebuildFaceThumbnails {
            get {
                return ResourceManager.GetString("Dashboard_Menu_RebuildFaceThumbnails", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Redo {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Redo", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_ReleaseNotes {
            get {
                return ResourceManager.GetString("Dashboard_Menu_ReleaseNotes", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_ReportProblem {
            get {
                return ResourceManager.GetString("Dashboard_Menu_ReportProblem", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Save_For_Later {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Save_For_Later", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Subscription {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Subscription", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_Undo {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Undo", resourceCulture);
            }
        }
        
        public static string Dashboard_Menu_UserGuide_Label {
            get {
                return ResourceManager.GetString("Dashboard_Menu_UserGuide_Label", resourceCulture);
            }
        }
        
        public static string Dashboard_PCC_Warning {
            get {
                return ResourceManager.GetString("Dashboard_PCC_Warning", resourceCulture);
            }
        }
        
        public static string Dashboard_PCC_Warning_End {
            get {
                return ResourceManager.GetString("Dashboard_PCC_Warning_End", resourceCulture);
            }
        }
        
        public static string Dashboard_PCC_Warning_Exceeded {
            get {
                return ResourceManager.GetString("Dashboard_PCC_Warning_Exceeded", resourceCulture);
            }
        }
        
        public static string Dashboard_PCC_Warning_MaxLimit {
            get {
                return ResourceManager.GetString("Dashboard_PCC_Warning_MaxLimit", resourceCulture);
            }
        }
        
        public static string Dashboard_TaskReport_InfoIcon_ToolTip {
            get {
                return ResourceManager.GetString("Dashboard_TaskReport_InfoIcon_ToolTip", resourceCulture);
            }
        }
        
        public static string Dashboard_Time_HMS_Format {
            get {
                return ResourceManager.GetString("Dashboard_Time_HMS_Format", resourceCulture);
            }
        }
        
        public static string DataBackupDialog_CompleteMessage {
            get {
                return ResourceManager.GetString("DataBackupDialog_CompleteMessage", resourceCulture);
            }
        }
        
        public static string DataBackupDialog_Finish {
            get {
                return ResourceManager.GetString("DataBackupDialog_Finish", resourceCulture);
            }
        }
        
        public static string DataBackupDialog_Instructions {
            get {
                return ResourceManager.GetString("DataBackupDialog_Instructions", resourceCulture);
            }
        }
        
        public static string DataBackupDialog_ProcessingMessage {
            get {
                return ResourceManager.GetString("DataBackupDialog_ProcessingMessage", resourceCulture);
            }
        }
        
        public static string DataBackupDialog_Summary {
            get {
                return ResourceManager.GetString("DataBackupDialog_Summary", resourceCulture);
            }
        }
        
        public static string DataBackupDialog_Title {
            get {
                return ResourceManager.GetString("DataBackupDialog_Title", resourceCulture);
            }
        }
        
        public static string DataRestoreDialog_CompleteMessage {
            get {
                return ResourceManager.GetString("DataRestoreDialog_CompleteMessage", resourceCulture);
            }
        }
        
        public static string DataRestoreDialog_Finish {
            get {
                return ResourceManager.GetString("DataRestoreDialog_Finish", resourceCulture);
            }
        }
        
        public static string DataRestoreDialog_Instructions {
            get {
                return ResourceManager.GetString("DataRestoreDialog_Instructions", resourceCulture);
            }
        }
        
        public static string DataRestoreDialog_ProcessingMessage {
            get {
                return ResourceManager.GetString("DataRestoreDialog_ProcessingMessage", resourceCulture);
            }
        }
        
        public static string DataRestoreDialog_Summary {
            get {
                return ResourceManager.GetString("DataRestoreDialog_Summary", resourceCulture);
            }
        }
        
        public static string DataRestoreDialog_Title {
            get {
                return ResourceManager.GetString("DataRestoreDialog_Title", resourceCulture);
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string Deleted {
            get {
                return ResourceManager.GetString("Deleted", resourceCulture);
            }
        }
        
        public static string Dialog_UnhandledExceptionText {
            get {
                return ResourceManager.GetString("Dialog_UnhandledExceptionText", resourceCulture);
            }
        }
        
        public static string Dialog_UnhandledExceptionTitle {
            get {
                return ResourceManager.GetString("Dialog_UnhandledExceptionTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap down_icon {
            get {
                object obj = ResourceManager.GetObject("down_icon", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string Empty_AddLibrary_Prompt {
            get {
                return ResourceManager.GetString("Empty_AddLibrary_Prompt", resourceCulture);
            }
        }
        
        public static string Empty_AddOwnLibrary_Prompt {
            get {
                return ResourceManager.GetString("Empty_AddOwnLibrary_Prompt", resourceCulture);
            }
        }
        
        public static string Empty_JalroliaUser_Button {
            get {
                return ResourceManager.GetString("Empty_JalroliaUser_Button", resourceCulture);
            }
        }
        
        public static string Empty_JalroliaUser_Question {
            get {
                return ResourceManager.GetString("Empty_JalroliaUser_Question", resourceCulture);
            }
        }
        
        public static string EULA_p1 {
            get {
                return ResourceManager.GetString("EULA_p1", resourceCulture);
            }
        }
        
        public static string EULA_p10 {
            get {
                return ResourceManager.GetString("EULA_p10", resourceCulture);
            }
        }
        
        public static string EULA_p11 {
            get {
                return ResourceManager.GetString("EULA_p11", resourceCulture);
            }
        }
        
        public static string EULA_p12 {
            get {
                return ResourceManager.GetString("EULA_p12", resourceCulture);
            }
        }
        
        public static string EULA_p2 {
            get {
                return ResourceManager.GetString("EULA_p2", resourceCulture);
            }
        }
        
        public static string EULA_p3 {
            get {
                return ResourceManager.GetString("EULA_p3", resourceCulture);
            }
        }
        
        public static string EULA_p4 {
            get {
                return ResourceManager.GetString("EULA_p4", resourceCulture);
            }
        }
        
        public static string EULA_p5 {
            get {
                return ResourceManager.GetString("EULA_p5", resourceCulture);
            }
        }
        
        public static string EULA_p6 {
            get {
                return ResourceManager.GetString("EULA_p6", resourceCulture);
            }
        }
        
        public static string EULA_p7 {
            get {
                return ResourceManager.GetString("EULA_p7", resourceCulture);
            }
        }
        
        public static string EULA_p8 {
            get {
                return ResourceManager.GetString("EULA_p8", resourceCulture);
            }
        }
        
        public static string EULA_p9 {
            get {
                return ResourceManager.GetString("EULA_p9", resourceCulture);
            }
        }
        
        public static string EULA_Title {
            get {
                return ResourceManager.GetString("EULA_Title", resourceCulture);
            }
        }
        
        public static string ExtendedImageSupport_UnableToDecode {
            get {
                return ResourceManager.GetString("ExtendedImageSupport_UnableToDecode", resourceCulture);
            }
        }
        
        public static string Face_Plural {
            get {
                return ResourceManager.GetString("Face_Plural", resourceCulture);
            }
        }
        
        public static string Face_Singular {
            get {
                return ResourceManager.GetString("Face_Singular", resourceCulture);
            }
        }
        
        public static string FacePhoto_Height_Default {
            get {
                return ResourceManager.GetString("FacePhoto_Height_Default", resourceCulture);
            }
        }
        
        public static string FacePhoto_Width_Default {
            get {
                return ResourceManager.GetString("FacePhoto_Width_Default", resourceCulture);
            }
        }
        
        public static string Icon_AssignClusterToAPerson_Label {
            get {
                return ResourceManager.GetString("Icon_AssignClusterToAPerson_Label", resourceCulture);
            }
        }
        
        public static string Icon_AssignToAPerson_Label {
            get {
                return ResourceManager.GetString("Icon_AssignToAPerson_Label", resourceCulture);
            }
        }
        
        public static string Icon_DeleteFace_Tooltip {
            get {
                return ResourceManager.GetString("Icon_DeleteFace_Tooltip", resourceCulture);
            }
        }
        
        public static string Icon_ReassignToAnotherPerson_Label {
            get {
                return ResourceManager.GetString("Icon_ReassignToAnotherPerson_Label", resourceCulture);
            }
        }
        
        public static string Image_Plural {
            get {
                return ResourceManager.GetString("Image_Plural", resourceCulture);
            }
        }
        
        public static string Image_Singular {
            get {
                return ResourceManager.GetString("Image_Singular", resourceCulture);
            }
        }
        
        public static string ImportData_Execute_Cancel {
            get {
                return ResourceManager.GetString("ImportData_Execute_Cancel", resourceCulture);
            }
        }
        
        public static string ImportData_Execute_Jalrolia_Header {
            get {
                return ResourceManager.GetString("ImportData_Execute_Jalrolia_Header", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_BusyContent {
            get {
                return ResourceManager.GetString("ImportData_Wiz_BusyContent", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_Description {
            get {
                return ResourceManager.GetString("ImportData_Wiz_Description", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_Jalrolia_Description {
            get {
                return ResourceManager.GetString("ImportData_Wiz_Jalrolia_Description", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_Jalrolia_Finish {
            get {
                return ResourceManager.GetString("ImportData_Wiz_Jalrolia_Finish", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_Jalrolia_Header {
            get {
                return ResourceManager.GetString("ImportData_Wiz_Jalrolia_Header", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_Jalrolia_Next {
            get {
                return ResourceManager.GetString("ImportData_Wiz_Jalrolia_Next", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_Jalrolia_Title {
            get {
                return ResourceManager.GetString("ImportData_Wiz_Jalrolia_Title", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_ImportSourceJalrolia {
            get {
                return ResourceManager.GetString("ImportData_Wiz_ImportSourceJalrolia", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_ImportSourceOther {
            get {
                return ResourceManager.GetString("ImportData_Wiz_ImportSourceOther", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_OtherSource_Description {
            get {
                return ResourceManager.GetString("ImportData_Wiz_OtherSource_Description", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_OtherSource_Header {
            get {
                return ResourceManager.GetString("ImportData_Wiz_OtherSource_Header", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_OtherSource_Title {
            get {
                return ResourceManager.GetString("ImportData_Wiz_OtherSource_Title", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_SourceSelection_Description {
            get {
                return ResourceManager.GetString("ImportData_Wiz_SourceSelection_Description", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_SourceSelection_Header {
            get {
                return ResourceManager.GetString("ImportData_Wiz_SourceSelection_Header", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_SourceSelection_Title {
            get {
                return ResourceManager.GetString("ImportData_Wiz_SourceSelection_Title", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_Title {
            get {
                return ResourceManager.GetString("ImportData_Wiz_Title", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_WaitOnImport_Description {
            get {
                return ResourceManager.GetString("ImportData_Wiz_WaitOnImport_Description", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_WaitOnImport_Title {
            get {
                return ResourceManager.GetString("ImportData_Wiz_WaitOnImport_Title", resourceCulture);
            }
        }
        
        public static string ImportData_Wiz_WindowTitle {
            get {
                return ResourceManager.GetString("ImportData_Wiz_WindowTitle", resourceCulture);
            }
        }
        
        public static string Item_Plural {
            get {
                return ResourceManager.GetString("Item_Plural", resourceCulture);
            }
        }
        
        public static string Item_Singular {
            get {
                return ResourceManager.GetString("Item_Singular", resourceCulture);
            }
        }
        
        public static string License_ActivateRegCode {
            get {
                return ResourceManager.GetString("License_ActivateRegCode", resourceCulture);
            }
        }
        
        public static string License_ProductLicenseInfo {
            get {
                return ResourceManager.GetString("License_ProductLicenseInfo", resourceCulture);
            }
        }
        
        public static string License_Purchase {
            get {
                return ResourceManager.GetString("License_Purchase", resourceCulture);
            }
        }
        
        public static string License_Update {
            get {
                return ResourceManager.GetString("License_Update", resourceCulture);
            }
        }
        
        public static string License_UpgradeToExtendedEval {
            get {
                return ResourceManager.GetString("License_UpgradeToExtendedEval", resourceCulture);
            }
        }
        
        public static string License_ViewLicenseAgreement {
            get {
                return ResourceManager.GetString("License_ViewLicenseAgreement", resourceCulture);
            }
        }
        
        public static string LicenseExpiryReminder_ContactUs {
            get {
                return ResourceManager.GetString("LicenseExpiryReminder_ContactUs", resourceCulture);
            }
        }
        
        public static string LicenseView_LicenseeName {
            get {
                return ResourceManager.GetString("LicenseView_LicenseeName", resourceCulture);
            }
        }
        
        public static string LicenseView_LicenseExpiry {
            get {
                return ResourceManager.GetString("LicenseView_LicenseExpiry", resourceCulture);
            }
        }
        
        public static string LicenseView_LicenseStatusLabel {
            get {
                return ResourceManager.GetString("LicenseView_LicenseStatusLabel", resourceCulture);
            }
        }
        
        public static string LicenseView_Title {
            get {
                return ResourceManager.GetString("LicenseView_Title", resourceCulture);
            }
        }
        
        public static string Menu_Delete {
            get {
                return ResourceManager.GetString("Menu_Delete", resourceCulture);
            }
        }
        
        public static string Menu_ExportAllThumbnail {
            get {
                return ResourceManager.GetString("Menu_ExportAllThumbnail", resourceCulture);
            }
        }
        
        public static string Menu_ExportIdentifyingThumbnail {
            get {
                return ResourceManager.GetString("Menu_ExportIdentifyingThumbnail", resourceCulture);
            }
        }
        
        public static string Menu_ExportThumbnail {
            get {
                return ResourceManager.GetString("Menu_ExportThumbnail", resourceCulture);
            }
        }
        
        public static string Menu_OpenTagThatPhotoDashboard {
            get {
                return ResourceManager.GetString("Menu_OpenTagThatPhotoDashboard", resourceCulture);
            }
        }
        
        public static string Menu_Quit {
            get {
                return ResourceManager.GetString("Menu_Quit", resourceCulture);
            }
        }
        
        public static string Menu_RegenerateFaceThumbnail {
            get {
                return ResourceManager.GetString("Menu_RegenerateFaceThumbnail", resourceCulture);
            }
        }
        
        public static string Menu_RegenerateThumbnail {
            get {
                return ResourceManager.GetString("Menu_RegenerateThumbnail", resourceCulture);
            }
        }
        
        public static string Menu_Restore {
            get {
                return ResourceManager.GetString("Menu_Restore", resourceCulture);
            }
        }
        
        public static string Menu_TagFaceRecognition {
            get {
                return ResourceManager.GetString("Menu_TagFaceRecognition", resourceCulture);
            }
        }
        
        public static string Menu_UnknownSaveForLater {
            get {
                return ResourceManager.GetString("Menu_UnknownSaveForLater", resourceCulture);
            }
        }
        
        public static string Menu_UntagFaceRecognition {
            get {
                return ResourceManager.GetString("Menu_UntagFaceRecognition", resourceCulture);
            }
        }
        
        public static string More {
            get {
                return ResourceManager.GetString("More", resourceCulture);
            }
        }
        
        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        public static string Next_Faces {
            get {
                return ResourceManager.GetString("Next_Faces", resourceCulture);
            }
        }
        
        public static string Next_People {
            get {
                return ResourceManager.GetString("Next_People", resourceCulture);
            }
        }
        
        public static string Next_Photos {
            get {
                return ResourceManager.GetString("Next_Photos", resourceCulture);
            }
        }
        
        public static string Next_Suggested_Person {
            get {
                return ResourceManager.GetString("Next_Suggested_Person", resourceCulture);
            }
        }
        
        public static string Next_Unknown_Person {
            get {
                return ResourceManager.GetString("Next_Unknown_Person", resourceCulture);
            }
        }
        
        public static string NextPerson {
            get {
                return ResourceManager.GetString("NextPerson", resourceCulture);
            }
        }
        
        public static string NoInternetConnection {
            get {
                return ResourceManager.GetString("NoInternetConnection", resourceCulture);
            }
        }
        
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        public static string Others {
            get {
                return ResourceManager.GetString("Others", resourceCulture);
            }
        }
        
        public static string People_ContextMenu_DeletePeople {
            get {
                return ResourceManager.GetString("People_ContextMenu_DeletePeople", resourceCulture);
            }
        }
        
        public static string People_ContextMenu_DisplayPersonDetails {
            get {
                return ResourceManager.GetString("People_ContextMenu_DisplayPersonDetails", resourceCulture);
            }
        }
        
        public static string People_ContextMenu_MergePeople {
            get {
                return ResourceManager.GetString("People_ContextMenu_MergePeople", resourceCulture);
            }
        }
        
        public static string People_Count_Displayed_Format {
            get {
                return ResourceManager.GetString("People_Count_Displayed_Format", resourceCulture);
            }
        }
        
        public static string People_Count_Total_Format {
            get {
                return ResourceManager.GetString("People_Count_Total_Format", resourceCulture);
            }
        }
        
        public static string People_Empty {
            get {
                return ResourceManager.GetString("People_Empty", resourceCulture);
            }
        }
        
        public static string People_Empty_ImportJalrolia_Prompt1 {
            get {
                return ResourceManager.GetString("People_Empty_ImportJalrolia_Prompt1", resourceCulture);
            }
        }
        
        public static string People_Empty_ImportJalrolia_Prompt2 {
            get {
                return ResourceManager.GetString("People_Empty_ImportJalrolia_Prompt2", resourceCulture);
            }
        }
        
        public static string People_Empty_Instruction {
            get {
                return ResourceManager.GetString("People_Empty_Instruction", resourceCulture);
            }
        }
        
        public static string People_Empty_Instruction2 {
            get {
                return ResourceManager.GetString("People_Empty_Instruction2", resourceCulture);
            }
        }
        
        public static string People_Face_ToolTip_Left {
            get {
                return ResourceManager.GetString("People_Face_ToolTip_Left", resourceCulture);
            }
        }
        
        public static string People_Face_ToolTip_LeftDouble {
            get {
                return ResourceManager.GetString("People_Face_ToolTip_LeftDouble", resourceCulture);
            }
        }
        
        public static string People_Face_ToolTip_Right {
            get {
                return ResourceManager.GetString("People_Face_ToolTip_Right", resourceCulture);
            }
        }
        
        public static string People_LetsGetStarted_Instruction1 {
            get {
                return ResourceManager.GetString("People_LetsGetStarted_Instruction1", resourceCulture);
            }
        }
        
        public static string People_LetsGetStarted_Instruction2 {
            get {
                return ResourceManager.GetString("People_LetsGetStarted_Instruction2", resourceCulture);
            }
        }
        
        public static string People_LetsGetStarted_Label {
            get {
                return ResourceManager.GetString("People_LetsGetStarted_Label", resourceCulture);
            }
        }
        
        public static string People_NoSearchResults {
            get {
                return ResourceManager.GetString("People_NoSearchResults", resourceCulture);
            }
        }
        
        public static string People_NoSearchResults_Instruction {
            get {
                return ResourceManager.GetString("People_NoSearchResults_Instruction", resourceCulture);
            }
        }
        
        public static string People_ScanningNewLibrary {
            get {
                return ResourceManager.GetString("People_ScanningNewLibrary", resourceCulture);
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
        
        public static string PeopleChoose_CreateNewPerson {
            get {
                return ResourceManager.GetString("PeopleChoose_CreateNewPerson", resourceCulture);
            }
        }
        
        public static string PeopleChoose_FilteredPeople {
            get {
                return ResourceManager.GetString("PeopleChoose_FilteredPeople", resourceCulture);
            }
        }
        
        public static string PeopleChoose_FilteredPopularPeople {
            get {
                return ResourceManager.GetString("PeopleChoose_FilteredPopularPeople", resourceCulture);
            }
        }
        
        public static string PeopleChoose_RecentPeople {
            get {
                return ResourceManager.GetString("PeopleChoose_RecentPeople", resourceCulture);
            }
        }
        
        public static string PeopleChoose_RecentPopularPeople {
            get {
                return ResourceManager.GetString("PeopleChoose_RecentPopularPeople", resourceCulture);
            }
        }
        
        public static string PeopleDetails_Faces_EditName_ToolTip {
            get {
                return ResourceManager.GetString("PeopleDetails_Faces_EditName_ToolTip", resourceCulture);
            }
        }
        
        public static string PeopleDetails_Faces_SearchDeeplink_ToolTip {
            get {
                return ResourceManager.GetString("PeopleDetails_Faces_SearchDeeplink_ToolTip", resourceCulture);
            }
        }
        
        public static string PeopleDetails_Faces_SortFavlink_ToolTip {
            get {
                return ResourceManager.GetString("PeopleDetails_Faces_SortFavlink_ToolTip", resourceCulture);
            }
        }
        
        public static string PeopleDetails_Faces_ToolTip_DisassociateFace {
            get {
                return ResourceManager.GetString("PeopleDetails_Faces_ToolTip_DisassociateFace", resourceCulture);
            }
        }
        
        public static string PeopleDetails_Faces_ToolTip_LeftClick {
            get {
                return ResourceManager.GetString("PeopleDetails_Faces_ToolTip_LeftClick", resourceCulture);
            }
        }
        
        public static string PeopleDetails_Faces_UnsortFavlink_ToolTip {
            get {
                return ResourceManager.GetString("PeopleDetails_Faces_UnsortFavlink_ToolTip", resourceCulture);
            }
        }
        
        public static string PeopleDetails_ImageGallery_ItemTooltip {
            get {
                return ResourceManager.GetString("PeopleDetails_ImageGallery_ItemTooltip", resourceCulture);
            }
        }
        
        public static string PeopleDetails_ImageGallery_RefreshTooltip {
            get {
                return ResourceManager.GetString("PeopleDetails_ImageGallery_RefreshTooltip", resourceCulture);
            }
        }
        
        public static string PeopleDetails_ImageGallery_TitleFormat {
            get {
                return ResourceManager.GetString("PeopleDetails_ImageGallery_TitleFormat", resourceCulture);
            }
        }
        
        public static string PeopleDetails_PhotoDetailsPane_EmptyInstruction {
            get {
                return ResourceManager.GetString("PeopleDetails_PhotoDetailsPane_EmptyInstruction", resourceCulture);
            }
        }
        
        public static string PeopleDetails_PhotoDetailsPane_EmptyLabel {
            get {
                return ResourceManager.GetString("PeopleDetails_PhotoDetailsPane_EmptyLabel", resourceCulture);
            }
        }
        
        public static string PeopleDetails_Return_ToolTip {
            get {
                return ResourceManager.GetString("PeopleDetails_Return_ToolTip", resourceCulture);
            }
        }
        
        public static string PeopleList_Filter {
            get {
                return ResourceManager.GetString("PeopleList_Filter", resourceCulture);
            }
        }
        
        public static string Person_ContextMenu_DeleteFace {
            get {
                return ResourceManager.GetString("Person_ContextMenu_DeleteFace", resourceCulture);
            }
        }
        
        public static string Person_Plural {
            get {
                return ResourceManager.GetString("Person_Plural", resourceCulture);
            }
        }
        
        public static string Person_Singular {
            get {
                return ResourceManager.GetString("Person_Singular", resourceCulture);
            }
        }
        
        public static string PersonChooser_Delete_StringFormat {
            get {
                return ResourceManager.GetString("PersonChooser_Delete_StringFormat", resourceCulture);
            }
        }
        
        public static string Photo_Plural {
            get {
                return ResourceManager.GetString("Photo_Plural", resourceCulture);
            }
        }
        
        public static string Photo_Singular {
            get {
                return ResourceManager.GetString("Photo_Singular", resourceCulture);
            }
        }
        
        public static string PhotoDetails_FilePath_NotAccessibleMessage {
            get {
                return ResourceManager.GetString("PhotoDetails_FilePath_NotAccessibleMessage", resourceCulture);
            }
        }
        
        public static string PhotoDetails_FilePath_ToolTip {
            get {
                return ResourceManager.GetString("PhotoDetails_FilePath_ToolTip", resourceCulture);
            }
        }
        
        public static string PhotoDetailsPane_ColumnWidth {
            get {
                return ResourceManager.GetString("PhotoDetailsPane_ColumnWidth", resourceCulture);
            }
        }
        
        public static string PhotoDetailsPane_Image_Tooltip {
            get {
                return ResourceManager.GetString("PhotoDetailsPane_Image_Tooltip", resourceCulture);
            }
        }
        
        public static string PhotoDetailsPane_NoImagesSelected {
            get {
                return ResourceManager.GetString("PhotoDetailsPane_NoImagesSelected", resourceCulture);
            }
        }
        
        public static string PhotoDetailsPane_NoImagesSelectedInstruction {
            get {
                return ResourceManager.GetString("PhotoDetailsPane_NoImagesSelectedInstruction", resourceCulture);
            }
        }
        
        public static string PhotoDetailsPane_PhotoCount_StringFormat {
            get {
                return ResourceManager.GetString("PhotoDetailsPane_PhotoCount_StringFormat", resourceCulture);
            }
        }
        
        public static string PhotoDetailsPane_PhotoViewerLink {
            get {
                return ResourceManager.GetString("PhotoDetailsPane_PhotoViewerLink", resourceCulture);
            }
        }
        
        public static string PhotoDetailsPane_RemainingColumnWidth {
            get {
                return ResourceManager.GetString("PhotoDetailsPane_RemainingColumnWidth", resourceCulture);
            }
        }
        
        public static string PhotoViewer_DisplayedImage_StringFormat {
            get {
                return ResourceManager.GetString("PhotoViewer_DisplayedImage_StringFormat", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_AllKeyword_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_AllKeyword_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_AllKeywordItem_ToolTip {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_AllKeywordItem_ToolTip", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_AssociatedKeyword_Delete_ToolTip {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_AssociatedKeyword_Delete_ToolTip", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_DateAndTime_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_DateAndTime_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Description_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Description_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Description_Placeholder {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Description_Placeholder", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_EditThisPhoto_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_EditThisPhoto_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Empty_AssociatedKeywords {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Empty_AssociatedKeywords", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Empty_Location {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Empty_Location", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_EmptySuggestedLocations {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_EmptySuggestedLocations", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_GeocoordinatesToggle_ToolTip {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_GeocoordinatesToggle_ToolTip", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Keyword_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Keyword_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Keyword_Placeholder {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Keyword_Placeholder", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Location_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Location_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Location_Placeholder {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Location_Placeholder", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Map_NoInternetConnection {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Map_NoInternetConnection", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_Title_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_Title_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_InfoTab_ToggleAllKeywords_Tooltip {
            get {
                return ResourceManager.GetString("PhotoViewer_InfoTab_ToggleAllKeywords_Tooltip", resourceCulture);
            }
        }
        
        public static string PhotoViewer_ManualFaceSelection_ConfirmationButton {
            get {
                return ResourceManager.GetString("PhotoViewer_ManualFaceSelection_ConfirmationButton", resourceCulture);
            }
        }
        
        public static string PhotoViewer_ManualFaceSelectionReturn_Label {
            get {
                return ResourceManager.GetString("PhotoViewer_ManualFaceSelectionReturn_Label", resourceCulture);
            }
        }
        
        public static string PhotoViewer_PeopleTab_Face_ToolTip {
            get {
                return ResourceManager.GetString("PhotoViewer_PeopleTab_Face_ToolTip", resourceCulture);
            }
        }
        
        public static string PhotoViewer_PeopleTab_Text {
            get {
                return ResourceManager.GetString("PhotoViewer_PeopleTab_Text", resourceCulture);
            }
        }
        
        public static string PhotoViewerWindowTitle {
            get {
                return ResourceManager.GetString("PhotoViewerWindowTitle", resourceCulture);
            }
        }
        
        public static string Placeholder_Default {
            get {
                return ResourceManager.GetString("Placeholder_Default", resourceCulture);
            }
        }
        
        public static string Previous_Faces {
            get {
                return ResourceManager.GetString("Previous_Faces", resourceCulture);
            }
        }
        
        public static string Previous_People {
            get {
                return ResourceManager.GetString("Previous_People", resourceCulture);
            }
        }
        
        public static string Previous_Photos {
            get {
                return ResourceManager.GetString("Previous_Photos", resourceCulture);
            }
        }
        
        public static string Previous_Suggested_Person {
            get {
                return ResourceManager.GetString("Previous_Suggested_Person", resourceCulture);
            }
        }
        
        public static string Previous_Unknown_Person {
            get {
                return ResourceManager.GetString("Previous_Unknown_Person", resourceCulture);
            }
        }
        
        public static string Question_StringFormat {
            get {
                return ResourceManager.GetString("Question_StringFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap reassign_button {
            get {
                object obj = ResourceManager.GetObject("reassign_button", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap reassign_button_disabled {
            get {
                object obj = ResourceManager.GetObject("reassign_button_disabled", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string Registration_ClickToEnterRegistrationCode_Label {
            get {
                return ResourceManager.GetString("Registration_ClickToEnterRegistrationCode_Label", resourceCulture);
            }
        }
        
        public static string Registration_EmailCheck_Description {
            get {
                return ResourceManager.GetString("Registration_EmailCheck_Description", resourceCulture);
            }
        }
        
        public static string Registration_EmailCheck_Title {
            get {
                return ResourceManager.GetString("Registration_EmailCheck_Title", resourceCulture);
            }
        }
        
        public static string Registration_EnterRegistrationCode_Title {
            get {
                return ResourceManager.GetString("Registration_EnterRegistrationCode_Title", resourceCulture);
            }
        }
        
        public static string Registration_EvalLicense {
            get {
                return ResourceManager.GetString("Registration_EvalLicense", resourceCulture);
            }
        }
        
        public static string Registration_NeedLicenseKey {
            get {
                return ResourceManager.GetString("Registration_NeedLicenseKey", resourceCulture);
            }
        }
        
        public static string Registration_PurchaseLicense {
            get {
                return ResourceManager.GetString("Registration_PurchaseLicense", resourceCulture);
            }
        }
        
        public static string Registration_SelectLicenseTitle {
            get {
                return ResourceManager.GetString("Registration_SelectLicenseTitle", resourceCulture);
            }
        }
        
        public static string Registration_Title {
            get {
                return ResourceManager.GetString("Registration_Title", resourceCulture);
            }
        }
        
        public static string Registration_ValidatingLicense {
            get {
                return ResourceManager.GetString("Registration_ValidatingLicense", resourceCulture);
            }
        }
        
        public static string Registration_ViewLicenseAgreement {
            get {
                return ResourceManager.GetString("Registration_ViewLicenseAgreement", resourceCulture);
            }
        }
        
        public static string RegistrationEmailCheckView_Title {
            get {
                return ResourceManager.GetString("RegistrationEmailCheckView_Title", resourceCulture);
            }
        }
        
        public static string RegistrationView_Title {
            get {
                return ResourceManager.GetString("RegistrationView_Title", resourceCulture);
            }
        }
        
        public static string Reject {
            get {
                return ResourceManager.GetString("Reject", resourceCulture);
            }
        }
        
        public static string Reset {
            get {
                return ResourceManager.GetString("Reset", resourceCulture);
            }
        }
        
        public static string Reset_Original {
            get {
                return ResourceManager.GetString("Reset_Original", resourceCulture);
            }
        }
        
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        public static string SaveChanges {
            get {
                return ResourceManager.GetString("SaveChanges", resourceCulture);
            }
        }
        
        public static string SaveForLater {
            get {
                return ResourceManager.GetString("SaveForLater", resourceCulture);
            }
        }
        
        public static string Seach_Header_LastScannedDate {
            get {
                return ResourceManager.GetString("Seach_Header_LastScannedDate", resourceCulture);
            }
        }
        
        public static string Search_BaseDirectory_Label {
            get {
                return ResourceManager.GetString("Search_BaseDirectory_Label", resourceCulture);
            }
        }
        
        public static string Search_Button_Advanced {
            get {
                return ResourceManager.GetString("Search_Button_Advanced", resourceCulture);
            }
        }
        
        public static string Search_Button_Simple {
            get {
                return ResourceManager.GetString("Search_Button_Simple", resourceCulture);
            }
        }
        
        public static string Search_Clear_Button {
            get {
                return ResourceManager.GetString("Search_Clear_Button", resourceCulture);
            }
        }
        
        public static string Search_Count_FirstSegment_StringFormat {
            get {
                return ResourceManager.GetString("Search_Count_FirstSegment_StringFormat", resourceCulture);
            }
        }
        
        public static string Search_Count_LastSegment {
            get {
                return ResourceManager.GetString("Search_Count_LastSegment", resourceCulture);
            }
        }
        
        public static string Search_Count_SecondSegment_StringFormat {
            get {
                return ResourceManager.GetString("Search_Count_SecondSegment_StringFormat", resourceCulture);
            }
        }
        
        public static string Search_EndDate_Label {
            get {
                return ResourceManager.GetString("Search_EndDate_Label", resourceCulture);
            }
        }
        
        public static string Search_EntireCollection_Label {
            get {
                return ResourceManager.GetString("Search_EntireCollection_Label", resourceCulture);
            }
        }
        
        public static string Search_Excluding_Label {
            get {
                return ResourceManager.GetString("Search_Excluding_Label", resourceCulture);
            }
        }
        
        public static string Search_ExportAll {
            get {
                return ResourceManager.GetString("Search_ExportAll", resourceCulture);
            }
        }
        
        public static string Search_ExportAll_Dialog_Complete_Message {
            get {
                return ResourceManager.GetString("Search_ExportAll_Dialog_Complete_Message", resourceCulture);
            }
        }
        
        public static string Search_ExportAll_Dialog_Finish {
            get {
                return ResourceManager.GetString("Search_ExportAll_Dialog_Finish", resourceCulture);
            }
        }
        
        public static string Search_ExportAll_Dialog_Instructions {
            get {
                return ResourceManager.GetString("Search_ExportAll_Dialog_Instructions", resourceCulture);
            }
        }
        
        public static string Search_ExportAll_Dialog_Processing_Message {
            get {
                return ResourceManager.GetString("Search_ExportAll_Dialog_Processing_Message", resourceCulture);
            }
        }
        
        public static string Search_ExportAll_Dialog_Summary {
            get {
                return ResourceManager.GetString("Search_ExportAll_Dialog_Summary", resourceCulture);
            }
        }
        
        public static string Search_ExportAll_Dialog_Title {
            get {
                return ResourceManager.GetString("Search_ExportAll_Dialog_Title", resourceCulture);
            }
        }
        
        public static string Search_ExportSelected {
            get {
                return ResourceManager.GetString("Search_ExportSelected", resourceCulture);
            }
        }
        
        public static string Search_Faces_Label {
            get {
                return ResourceManager.GetString("Search_Faces_Label", resourceCulture);
            }
        }
        
        public static string Search_FolderPicker_Label {
            get {
                return ResourceManager.GetString("Search_FolderPicker_Label", resourceCulture);
            }
        }
        
        public static string Search_Header_DateCreated {
            get {
                return ResourceManager.GetString("Search_Header_DateCreated", resourceCulture);
            }
        }
        
        public static string Search_Header_FileSize {
            get {
                return ResourceManager.GetString("Search_Header_FileSize", resourceCulture);
            }
        }
        
        public static string Search_Header_FileType {
            get {
                return ResourceManager.GetString("Search_Header_FileType", resourceCulture);
            }
        }
        
        public static string Search_Header_Keywords {
            get {
                return ResourceManager.GetString("Search_Header_Keywords", resourceCulture);
            }
        }
        
        public static string Search_Header_Name {
            get {
                return ResourceManager.GetString("Search_Header_Name", resourceCulture);
            }
        }
        
        public static string Search_Header_People {
            get {
                return ResourceManager.GetString("Search_Header_People", resourceCulture);
            }
        }
        
        public static string Search_Including_End_Label {
            get {
                return ResourceManager.GetString("Search_Including_End_Label", resourceCulture);
            }
        }
        
        public static string Search_Including_Label {
            get {
                return ResourceManager.GetString("Search_Including_Label", resourceCulture);
            }
        }
        
        public static string Search_Including_Only {
            get {
                return ResourceManager.GetString("Search_Including_Only", resourceCulture);
            }
        }
        
        public static string Search_Including_Only_Label {
            get {
                return ResourceManager.GetString("Search_Including_Only_Label", resourceCulture);
            }
        }
        
        public static string Search_Keywords_Label {
            get {
                return ResourceManager.GetString("Search_Keywords_Label", resourceCulture);
            }
        }
        
        public static string Search_Libraries_Label {
            get {
                return ResourceManager.GetString("Search_Libraries_Label", resourceCulture);
            }
        }
        
        public static string Search_Name_Label {
            get {
                return ResourceManager.GetString("Search_Name_Label", resourceCulture);
            }
        }
        
        public static string Search_Others_Label {
            get {
                return ResourceManager.GetString("Search_Others_Label", resourceCulture);
            }
        }
        
        public static string Search_People_Label {
            get {
                return ResourceManager.GetString("Search_People_Label", resourceCulture);
            }
        }
        
        public static string Search_Photos_With_No_Face_Check {
            get {
                return ResourceManager.GetString("Search_Photos_With_No_Face_Check", resourceCulture);
            }
        }
        
        public static string Search_Photos_With_Untagged_Face_Check {
            get {
                return ResourceManager.GetString("Search_Photos_With_Untagged_Face_Check", resourceCulture);
            }
        }
        
        public static string Search_RotateSelectedLeft {
            get {
                return ResourceManager.GetString("Search_RotateSelectedLeft", resourceCulture);
            }
        }
        
        public static string Search_RotateSelectedRight {
            get {
                return ResourceManager.GetString("Search_RotateSelectedRight", resourceCulture);
            }
        }
        
        public static string Search_Search_Button {
            get {
                return ResourceManager.GetString("Search_Search_Button", resourceCulture);
            }
        }
        
        public static string Search_StartDate_Label {
            get {
                return ResourceManager.GetString("Search_StartDate_Label", resourceCulture);
            }
        }
        
        public static string Search_Title {
            get {
                return ResourceManager.GetString("Search_Title", resourceCulture);
            }
        }
        
        public static string Search_Type_Label {
            get {
                return ResourceManager.GetString("Search_Type_Label", resourceCulture);
            }
        }
        
        public static string Search_ViewTagAll {
            get {
                return ResourceManager.GetString("Search_ViewTagAll", resourceCulture);
            }
        }
        
        public static string Search_ViewTagSelected {
            get {
                return ResourceManager.GetString("Search_ViewTagSelected", resourceCulture);
            }
        }
        
        public static string Search_With_No_Face {
            get {
                return ResourceManager.GetString("Search_With_No_Face", resourceCulture);
            }
        }
        
        public static string Search_With_Untagged_Face {
            get {
                return ResourceManager.GetString("Search_With_Untagged_Face", resourceCulture);
            }
        }
        
        public static string SearchResults_NoResults {
            get {
                return ResourceManager.GetString("SearchResults_NoResults", resourceCulture);
            }
        }
        
        public static string SetFilter {
            get {
                return ResourceManager.GetString("SetFilter", resourceCulture);
            }
        }
        
        public static string Settings_AddNameRule {
            get {
                return ResourceManager.GetString("Settings_AddNameRule", resourceCulture);
            }
        }
        
        public static string Settings_AddNewLibrary {
            get {
                return ResourceManager.GetString("Settings_AddNewLibrary", resourceCulture);
            }
        }
        
        public static string Settings_BackgroundTaskCPUUsage {
            get {
                return ResourceManager.GetString("Settings_BackgroundTaskCPUUsage", resourceCulture);
            }
        }
        
        public static string Settings_BackupDatabase {
            get {
                return ResourceManager.GetString("Settings_BackupDatabase", resourceCulture);
            }
        }
        
        public static string Settings_BackupRestore_Descriptor {
            get {
                return ResourceManager.GetString("Settings_BackupRestore_Descriptor", resourceCulture);
            }
        }
        
        public static string Settings_EnableScheduledLibraryScan {
            get {
                return ResourceManager.GetString("Settings_EnableScheduledLibraryScan", resourceCulture);
            }
        }
        
        public static string Settings_ExportImageMetadata {
            get {
                return ResourceManager.GetString("Settings_ExportImageMetadata", resourceCulture);
            }
        }
        
        public static string Settings_FaceRecognitionSettings {
            get {
                return ResourceManager.GetString("Settings_FaceRecognitionSettings", resourceCulture);
            }
        }
        
        public static string Settings_FaceThumbnailWidthSettings {
            get {
                return ResourceManager.GetString("Settings_FaceThumbnailWidthSettings", resourceCulture);
            }
        }
        
        public static string Settings_FasterImporting {
            get {
                return ResourceManager.GetString("Settings_FasterImporting", resourceCulture);
            }
        }
        
        public static string Settings_GroupDataRecovery {
            get {
                return ResourceManager.GetString("Settings_GroupDataRecovery", resourceCulture);
            }
        }
        
        public static string Settings_HeaderDiagnostics {
            get {
                return ResourceManager.GetString("Settings_HeaderDiagnostics", resourceCulture);
            }
        }
        
        public static string Settings_ImportJalroliaLibrary {
            get {
                return ResourceManager.GetString("Settings_ImportJalroliaLibrary", resourceCulture);
            }
        }
        
        public static string Settings_In {
            get {
                return ResourceManager.GetString("Settings_In", resourceCulture);
            }
        }
        
        public static string Settings_InheritFromParent {
            get {
                return ResourceManager.GetString("Settings_InheritFromParent", resourceCulture);
            }
        }
        
        public static string Settings_LargerIcon {
            get {
                return ResourceManager.GetString("Settings_LargerIcon", resourceCulture);
            }
        }
        
        public static string Settings_LeastCPU {
            get {
                return ResourceManager.GetString("Settings_LeastCPU", resourceCulture);
            }
        }
        
        public static string Settings_LeastLoggingLevel {
            get {
                return ResourceManager.GetString("Settings_LeastLoggingLevel", resourceCulture);
            }
        }
        
        public static string Settings_ListItem_BackgroundColor {
            get {
                return ResourceManager.GetString("Settings_ListItem_BackgroundColor", resourceCulture);
            }
        }
        
        public static string Settings_ListItem_TextColor {
            get {
                return ResourceManager.GetString("Settings_ListItem_TextColor", resourceCulture);
            }
        }
        
        public static string Settings_LiveFolderMonitoring {
            get {
                return ResourceManager.GetString("Settings_LiveFolderMonitoring", resourceCulture);
            }
        }
        
        public static string Settings_LoggingLevel {
            get {
                return ResourceManager.GetString("Settings_LoggingLevel", resourceCulture);
            }
        }
        
        public static string Settings_ManageImageFolders_Folders_Header {
            get {
                return ResourceManager.GetString("Settings_ManageImageFolders_Folders_Header", resourceCulture);
            }
        }
        
        public static string Settings_ManageImageFolders_Instruction {
            get {
                return ResourceManager.GetString("Settings_ManageImageFolders_Instruction", resourceCulture);
            }
        }
        
        public static string Settings_ManageImageFolders_Instruction_Header {
            get {
                return ResourceManager.GetString("Settings_ManageImageFolders_Instruction_Header", resourceCulture);
            }
        }
        
        public static string Settings_ManageImageLibraries {
            get {
                return ResourceManager.GetString("Settings_ManageImageLibraries", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_ExportDateTimeTaken {
            get {
                return ResourceManager.GetString("Settings_Metadata_ExportDateTimeTaken", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_ExportDescription {
            get {
                return ResourceManager.GetString("Settings_Metadata_ExportDescription", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_ExportGeoCoordinates {
            get {
                return ResourceManager.GetString("Settings_Metadata_ExportGeoCoordinates", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_ExportKeywords {
            get {
                return ResourceManager.GetString("Settings_Metadata_ExportKeywords", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_ExportMicrosoftFaceRegions {
            get {
                return ResourceManager.GetString("Settings_Metadata_ExportMicrosoftFaceRegions", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_ExportMWGFaceRegions {
            get {
                return ResourceManager.GetString("Settings_Metadata_ExportMWGFaceRegions", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_ExportTitle {
            get {
                return ResourceManager.GetString("Settings_Metadata_ExportTitle", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_Label_ExifKeywordDelimiter {
            get {
                return ResourceManager.GetString("Settings_Metadata_Label_ExifKeywordDelimiter", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_Label_FaceRegion {
            get {
                return ResourceManager.GetString("Settings_Metadata_Label_FaceRegion", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_Label_Info {
            get {
                return ResourceManager.GetString("Settings_Metadata_Label_Info", resourceCulture);
            }
        }
        
        public static string Settings_Metadata_WriteFaceNamesAsKeywords {
            get {
                return ResourceManager.GetString("Settings_Metadata_WriteFaceNamesAsKeywords", resourceCulture);
            }
        }
        
        public static string Settings_MetadataSettings_Section_Header {
            get {
                return ResourceManager.GetString("Settings_MetadataSettings_Section_Header", resourceCulture);
            }
        }
        
        public static string Settings_MetadataSettings_Section_Header_Comment {
            get {
                return ResourceManager.GetString("Settings_MetadataSettings_Section_Header_Comment", resourceCulture);
            }
        }
        
        public static string Settings_MinFaceWidthLarger {
            get {
                return ResourceManager.GetString("Settings_MinFaceWidthLarger", resourceCulture);
            }
        }
        
        public static string Settings_MinFaceWidthSettings {
            get {
                return ResourceManager.GetString("Settings_MinFaceWidthSettings", resourceCulture);
            }
        }
        
        public static string Settings_MinFaceWidthSmaller {
            get {
                return ResourceManager.GetString("Settings_MinFaceWidthSmaller", resourceCulture);
            }
        }
        
        public static string Settings_MoreAccuracy {
            get {
                return ResourceManager.GetString("Settings_MoreAccuracy", resourceCulture);
            }
        }
        
        public static string Settings_MoreSuggestions {
            get {
                return ResourceManager.GetString("Settings_MoreSuggestions", resourceCulture);
            }
        }
        
        public static string Settings_MostLoggingLevel {
            get {
                return ResourceManager.GetString("Settings_MostLoggingLevel", resourceCulture);
            }
        }
        
        public static string Settings_NameRules {
            get {
                return ResourceManager.GetString("Settings_NameRules", resourceCulture);
            }
        }
        
        public static string Settings_OtherRecovery_Descriptor {
            get {
                return ResourceManager.GetString("Settings_OtherRecovery_Descriptor", resourceCulture);
            }
        }
        
        public static string Settings_OtherRecoveryOptions {
            get {
                return ResourceManager.GetString("Settings_OtherRecoveryOptions", resourceCulture);
            }
        }
        
        public static string Settings_OtherSettings_Section_Header {
            get {
                return ResourceManager.GetString("Settings_OtherSettings_Section_Header", resourceCulture);
            }
        }
        
        public static string Settings_ProcessingSettings_Label {
            get {
                return ResourceManager.GetString("Settings_ProcessingSettings_Label", resourceCulture);
            }
        }
        
        public static string Settings_RebuildFaceThumbnailsDatabase {
            get {
                return ResourceManager.GetString("Settings_RebuildFaceThumbnailsDatabase", resourceCulture);
            }
        }
        
        public static string Settings_RegenClustersSuggestions {
            get {
                return ResourceManager.GetString("Settings_RegenClustersSuggestions", resourceCulture);
            }
        }
        
        public static string Settings_RegenerateFaceThumbnails {
            get {
                return ResourceManager.GetString("Settings_RegenerateFaceThumbnails", resourceCulture);
            }
        }
        
        public static string Settings_RemoveLibrary {
            get {
                return ResourceManager.GetString("Settings_RemoveLibrary", resourceCulture);
            }
        }
        
        public static string Settings_ResetDatabase {
            get {
                return ResourceManager.GetString("Settings_ResetDatabase", resourceCulture);
            }
        }
        
        public static string Settings_ResetDataConfirm_Header {
            get {
                return ResourceManager.GetString("Settings_ResetDataConfirm_Header", resourceCulture);
            }
        }
        
        public static string Settings_ResetDataConfirm_Header2 {
            get {
                return ResourceManager.GetString("Settings_ResetDataConfirm_Header2", resourceCulture);
            }
        }
        
        public static string Settings_ResetDataConfirm_SubHeader {
            get {
                return ResourceManager.GetString("Settings_ResetDataConfirm_SubHeader", resourceCulture);
            }
        }
        
        public static string Settings_ResetDataConfirm_Title {
            get {
                return ResourceManager.GetString("Settings_ResetDataConfirm_Title", resourceCulture);
            }
        }
        
        public static string Settings_ResetDataConfirm_Watermark {
            get {
                return ResourceManager.GetString("Settings_ResetDataConfirm_Watermark", resourceCulture);
            }
        }
        
        public static string Settings_RestoreDatabase {
            get {
                return ResourceManager.GetString("Settings_RestoreDatabase", resourceCulture);
            }
        }
        
        public static string Settings_RulesFor {
            get {
                return ResourceManager.GetString("Settings_RulesFor", resourceCulture);
            }
        }
        
        public static string Settings_RunNordetiaOnStartup {
            get {
                return ResourceManager.GetString("Settings_RunNordetiaOnStartup", resourceCulture);
            }
        }
        
        public static string Settings_SetDarkMode {
            get {
                return ResourceManager.GetString("Settings_SetDarkMode", resourceCulture);
            }
        }
        
        public static string Settings_SetFileTypes {
            get {
                return ResourceManager.GetString("Settings_SetFileTypes", resourceCulture);
            }
        }
        
        public static string Settings_SetRules {
            get {
                return ResourceManager.GetString("Settings_SetRules", resourceCulture);
            }
        }
        
        public static string Settings_SettingsHaveChanged_Label {
            get {
                return ResourceManager.GetString("Settings_SettingsHaveChanged_Label", resourceCulture);
            }
        }
        
        public static string Settings_SmallerIcon {
            get {
                return ResourceManager.GetString("Settings_SmallerIcon", resourceCulture);
            }
        }
        
        public static string Settings_SuggestionAccuracyWarning {
            get {
                return ResourceManager.GetString("Settings_SuggestionAccuracyWarning", resourceCulture);
            }
        }
        
        public static string Settings_Title {
            get {
                return ResourceManager.GetString("Settings_Title", resourceCulture);
            }
        }
        
        public static string Settings_UpdateAllMetadata {
            get {
                return ResourceManager.GetString("Settings_UpdateAllMetadata", resourceCulture);
            }
        }
        
        public static string Settings_UpdateFaceTemplate_NewVersion_Button {
            get {
                return ResourceManager.GetString("Settings_UpdateFaceTemplate_NewVersion_Button", resourceCulture);
            }
        }
        
        public static string Settings_Warning {
            get {
                return ResourceManager.GetString("Settings_Warning", resourceCulture);
            }
        }
        
        public static string Settings_WithRules {
            get {
                return ResourceManager.GetString("Settings_WithRules", resourceCulture);
            }
        }
        
        public static string StringFormat_Space_AfterOnly {
            get {
                return ResourceManager.GetString("StringFormat_Space_AfterOnly", resourceCulture);
            }
        }
        
        public static string StringFormat_Space_BeforeAndAfter {
            get {
                return ResourceManager.GetString("StringFormat_Space_BeforeAndAfter", resourceCulture);
            }
        }
        
        public static string Suggested_Blocked {
            get {
                return ResourceManager.GetString("Suggested_Blocked", resourceCulture);
            }
        }
        
        public static string Suggested_Blocked_Instructions {
            get {
                return ResourceManager.GetString("Suggested_Blocked_Instructions", resourceCulture);
            }
        }
        
        public static string Suggested_Blocked_Instructions2 {
            get {
                return ResourceManager.GetString("Suggested_Blocked_Instructions2", resourceCulture);
            }
        }
        
        public static string Suggested_ClearFilterButton {
            get {
                return ResourceManager.GetString("Suggested_ClearFilterButton", resourceCulture);
            }
        }
        
        public static string Suggested_Cluster_Name_StringFormat {
            get {
                return ResourceManager.GetString("Suggested_Cluster_Name_StringFormat", resourceCulture);
            }
        }
        
        public static string Suggested_ConfirmFaces_Tooltip {
            get {
                return ResourceManager.GetString("Suggested_ConfirmFaces_Tooltip", resourceCulture);
            }
        }
        
        public static string Suggested_Count_Clustered_Displayed_Format {
            get {
                return ResourceManager.GetString("Suggested_Count_Clustered_Displayed_Format", resourceCulture);
            }
        }
        
        public static string Suggested_Count_Lone_Displayed_Format {
            get {
                return ResourceManager.GetString("Suggested_Count_Lone_Displayed_Format", resourceCulture);
            }
        }
        
        public static string Suggested_Count_Total_Format {
            get {
                return ResourceManager.GetString("Suggested_Count_Total_Format", resourceCulture);
            }
        }
        
        public static string Suggested_DeleteFaces_Tooltip {
            get {
                return ResourceManager.GetString("Suggested_DeleteFaces_Tooltip", resourceCulture);
            }
        }
        
        public static string Suggested_Empty {
            get {
                return ResourceManager.GetString("Suggested_Empty", resourceCulture);
            }
        }
        
        public static string Suggested_Empty_JalroLiaImport_Prompt1 {
            get {
                return ResourceManager.GetString("Suggested_Empty_JalroLiaImport_Prompt1", resourceCulture);
            }
        }
        
        public static string Suggested_Empty_JalroLiaImport_Prompt2 {
            get {
                return ResourceManager.GetString("Suggested_Empty_JalroLiaImport_Prompt2", resourceCulture);
            }
        }
        
        public static string Suggested_Empty_Instruction {
            get {
                return ResourceManager.GetString("Suggested_Empty_Instruction", resourceCulture);
            }
        }
        
        public static string Suggested_Empty_Instruction2 {
            get {
                return ResourceManager.GetString("Suggested_Empty_Instruction2", resourceCulture);
            }
        }
        
        public static string Suggested_EmptyPerson_Instruction {
            get {
                return ResourceManager.GetString("Suggested_EmptyPerson_Instruction", resourceCulture);
            }
        }
        
        public static string Suggested_EmptyPerson_TitleFormat {
            get {
                return ResourceManager.GetString("Suggested_EmptyPerson_TitleFormat", resourceCulture);
            }
        }
        
        public static string Suggested_LetsGetStarted_Instruction1 {
            get {
                return ResourceManager.GetString("Suggested_LetsGetStarted_Instruction1", resourceCulture);
            }
        }
        
        public static string Suggested_LetsGetStarted_Instruction2 {
            get {
                return ResourceManager.GetString("Suggested_LetsGetStarted_Instruction2", resourceCulture);
            }
        }
        
        public static string Suggested_LetsGetStarted_Label {
            get {
                return ResourceManager.GetString("Suggested_LetsGetStarted_Label", resourceCulture);
            }
        }
        
        public static string Suggested_MoreOptions_Tooltip {
            get {
                return ResourceManager.GetString("Suggested_MoreOptions_Tooltip", resourceCulture);
            }
        }
        
        public static string Suggested_NoMoreActionableItems_Button {
            get {
                return ResourceManager.GetString("Suggested_NoMoreActionableItems_Button", resourceCulture);
            }
        }
        
        public static string Suggested_NoMoreActionableItems_Label {
            get {
                return ResourceManager.GetString("Suggested_NoMoreActionableItems_Label", resourceCulture);
            }
        }
        
        public static string Suggested_NoMoreActionableItems_Prompt {
            get {
                return ResourceManager.GetString("Suggested_NoMoreActionableItems_Prompt", resourceCulture);
            }
        }
        
        public static string Suggested_NoSearchResults {
            get {
                return ResourceManager.GetString("Suggested_NoSearchResults", resourceCulture);
            }
        }
        
        public static string Suggested_NoSearchResults_Instruction {
            get {
                return ResourceManager.GetString("Suggested_NoSearchResults_Instruction", resourceCulture);
            }
        }
        
        public static string Suggested_PersonChooser_Assign_StringFormat {
            get {
                return ResourceManager.GetString("Suggested_PersonChooser_Assign_StringFormat", resourceCulture);
            }
        }
        
        public static string Suggested_PersonChooser_Unassign_StringFormat {
            get {
                return ResourceManager.GetString("Suggested_PersonChooser_Unassign_StringFormat", resourceCulture);
            }
        }
        
        public static string Suggested_RejectFaces_Tooltip {
            get {
                return ResourceManager.GetString("Suggested_RejectFaces_Tooltip", resourceCulture);
            }
        }
        
        public static string Suggested_Title {
            get {
                return ResourceManager.GetString("Suggested_Title", resourceCulture);
            }
        }
        
        public static string Suggested_ToolTips_Cluster_ConfirmSuggestion {
            get {
                return ResourceManager.GetString("Suggested_ToolTips_Cluster_ConfirmSuggestion", resourceCulture);
            }
        }
        
        public static string Suggested_ToolTips_Cluster_RejectSuggestion {
            get {
                return ResourceManager.GetString("Suggested_ToolTips_Cluster_RejectSuggestion", resourceCulture);
            }
        }
        
        public static string Suggested_ToolTips_Item_ConfirmSuggestion {
            get {
                return ResourceManager.GetString("Suggested_ToolTips_Item_ConfirmSuggestion", resourceCulture);
            }
        }
        
        public static string Suggested_ToolTips_Item_RejectSuggestion {
            get {
                return ResourceManager.GetString("Suggested_ToolTips_Item_RejectSuggestion", resourceCulture);
            }
        }
        
        public static string Suggestion_Plural {
            get {
                return ResourceManager.GetString("Suggestion_Plural", resourceCulture);
            }
        }
        
        public static string Suggestion_Singular {
            get {
                return ResourceManager.GetString("Suggestion_Singular", resourceCulture);
            }
        }
        
        public static string SuggestionCandidate_ToolTip {
            get {
                return ResourceManager.GetString("SuggestionCandidate_ToolTip", resourceCulture);
            }
        }
        
        public static string Suggestions {
            get {
                return ResourceManager.GetString("Suggestions", resourceCulture);
            }
        }
        
        public static string Suggestions_DisplayImageDetails {
            get {
                return ResourceManager.GetString("Suggestions_DisplayImageDetails", resourceCulture);
            }
        }
        
        public static string TopNav_PeopleDetails_Return {
            get {
                return ResourceManager.GetString("TopNav_PeopleDetails_Return", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Icon.
        /// </summary>
        public static System.Drawing.Icon nordetia {
            get {
                object obj = ResourceManager.GetObject("nordetia", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap unassign_button {
            get {
                object obj = ResourceManager.GetObject("unassign_button", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap unassign_button_disabled {
            get {
                object obj = ResourceManager.GetObject("unassign_button_disabled", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string Unidentified_Count_Clustered_Displayed_Format {
            get {
                return ResourceManager.GetString("Unidentified_Count_Clustered_Displayed_Format", resourceCulture);
            }
        }
        
        public static string Unidentified_Count_Lone_Displayed_Format {
            get {
                return ResourceManager.GetString("Unidentified_Count_Lone_Displayed_Format", resourceCulture);
            }
        }
        
        public static string Unidentified_Count_SavedForLater_Displayed_Format {
            get {
                return ResourceManager.GetString("Unidentified_Count_SavedForLater_Displayed_Format", resourceCulture);
            }
        }
        
        public static string Unidentified_Count_Total_Format {
            get {
                return ResourceManager.GetString("Unidentified_Count_Total_Format", resourceCulture);
            }
        }
        
        public static string Unidentified_DeleteFaces_Tooltip {
            get {
                return ResourceManager.GetString("Unidentified_DeleteFaces_Tooltip", resourceCulture);
            }
        }
        
        public static string Unidentified_Empty_JalroliaUser_Prompt1 {
            get {
                return ResourceManager.GetString("Unidentified_Empty_JalroliaUser_Prompt1", resourceCulture);
            }
        }
        
        public static string Unidentified_Empty_JalroliaUser_Prompt2 {
            get {
                return ResourceManager.GetString("Unidentified_Empty_JalroliaUser_Prompt2", resourceCulture);
            }
        }
        
        public static string Unidentified_Empty_Instruction {
            get {
                return ResourceManager.GetString("Unidentified_Empty_Instruction", resourceCulture);
            }
        }
        
        public static string Unidentified_Empty_Instruction2 {
            get {
                return ResourceManager.GetString("Unidentified_Empty_Instruction2", resourceCulture);
            }
        }
        
        public static string Unidentified_EmptyMessage {
            get {
                return ResourceManager.GetString("Unidentified_EmptyMessage", resourceCulture);
            }
        }
        
        public static string Unidentified_EmptyPerson_Instruction {
            get {
                return ResourceManager.GetString("Unidentified_EmptyPerson_Instruction", resourceCulture);
            }
        }
        
        public static string Unidentified_LetsGetStarted_Title {
            get {
                return ResourceManager.GetString("Unidentified_LetsGetStarted_Title", resourceCulture);
            }
        }
        
        public static string Unidentified_LoneFaceNameLabel {
            get {
                return ResourceManager.GetString("Unidentified_LoneFaceNameLabel", resourceCulture);
            }
        }
        
        public static string Unidentified_MoreOptions_Tooltip {
            get {
                return ResourceManager.GetString("Unidentified_MoreOptions_Tooltip", resourceCulture);
            }
        }
        
        public static string Unidentified_NoMoreActionableItems_Button {
            get {
                return ResourceManager.GetString("Unidentified_NoMoreActionableItems_Button", resourceCulture);
            }
        }
        
        public static string Unidentified_NoMoreActionableItems_Label {
            get {
                return ResourceManager.GetString("Unidentified_NoMoreActionableItems_Label", resourceCulture);
            }
        }
        
        public static string Unidentified_NoMoreActionableItems_Prompt {
            get {
                return ResourceManager.GetString("Unidentified_NoMoreActionableItems_Prompt", resourceCulture);
            }
        }
        
        public static string Unidentified_PersonChooser_Count_StringFormat {
            get {
                return ResourceManager.GetString("Unidentified_PersonChooser_Count_StringFormat", resourceCulture);
            }
        }
        
        public static string Unidentified_Plural {
            get {
                return ResourceManager.GetString("Unidentified_Plural", resourceCulture);
            }
        }
        
        public static string Unidentified_SavedForLater {
            get {
                return ResourceManager.GetString("Unidentified_SavedForLater", resourceCulture);
            }
        }
        
        public static string Unidentified_SaveForLater_Tooltip {
            get {
                return ResourceManager.GetString("Unidentified_SaveForLater_Tooltip", resourceCulture);
            }
        }
        
        public static string Unidentified_Singular {
            get {
                return ResourceManager.GetString("Unidentified_Singular", resourceCulture);
            }
        }
        
        public static string Unidentified_Unknown {
            get {
                return ResourceManager.GetString("Unidentified_Unknown", resourceCulture);
            }
        }
        
        public static string Unidentified_WhoAreThese {
            get {
                return ResourceManager.GetString("Unidentified_WhoAreThese", resourceCulture);
            }
        }
        
        public static string Unidentified_WhoIsThis {
            get {
                return ResourceManager.GetString("Unidentified_WhoIsThis", resourceCulture);
            }
        }
        
        public static string UnidentifiedFaces_Title {
            get {
                return ResourceManager.GetString("UnidentifiedFaces_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap up_icon {
            get {
                object obj = ResourceManager.GetObject("up_icon", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string Welcome_AlreadyHaveCode_Label {
            get {
                return ResourceManager.GetString("Welcome_AlreadyHaveCode_Label", resourceCulture);
            }
        }
        
        public static string Welcome_AlreadyHaveLicense_Label {
            get {
                return ResourceManager.GetString("Welcome_AlreadyHaveLicense_Label", resourceCulture);
            }
        }
        
        public static string Welcome_BackToUserRegistration_Text {
            get {
                return ResourceManager.GetString("Welcome_BackToUserRegistration_Text", resourceCulture);
            }
        }
        
        public static string Welcome_CheckYourEmail_Text {
            get {
                return ResourceManager.GetString("Welcome_CheckYourEmail_Text", resourceCulture);
            }
        }
        
        public static string Welcome_CopyCodeInstruction_Text {
            get {
                return ResourceManager.GetString("Welcome_CopyCodeInstruction_Text", resourceCulture);
            }
        }
        
        public static string Welcome_CopyCodeInstruction_Text2 {
            get {
                return ResourceManager.GetString("Welcome_CopyCodeInstruction_Text2", resourceCulture);
            }
        }
        
        public static string Welcome_EmailAddress_Failed_Text {
            get {
                return ResourceManager.GetString("Welcome_EmailAddress_Failed_Text", resourceCulture);
            }
        }
        
        public static string Welcome_EmailAddress_Label {
            get {
                return ResourceManager.GetString("Welcome_EmailAddress_Label", resourceCulture);
            }
        }
        
        public static string Welcome_EmailAddress_Watermark {
            get {
                return ResourceManager.GetString("Welcome_EmailAddress_Watermark", resourceCulture);
            }
        }
        
        public static string Welcome_Error_Text {
            get {
                return ResourceManager.GetString("Welcome_Error_Text", resourceCulture);
            }
        }
        
        public static string Welcome_FirstName_Watermark {
            get {
                return ResourceManager.GetString("Welcome_FirstName_Watermark", resourceCulture);
            }
        }
        
        public static string Welcome_LastName_Watermark {
            get {
                return ResourceManager.GetString("Welcome_LastName_Watermark", resourceCulture);
            }
        }
        
        public static string Welcome_Name_Failed_Text {
            get {
                return ResourceManager.GetString("Welcome_Name_Failed_Text", resourceCulture);
            }
        }
        
        public static string Welcome_Name_Label {
            get {
                return ResourceManager.GetString("Welcome_Name_Label", resourceCulture);
            }
        }
        
        public static string Welcome_PasteCode_Command_Text {
            get {
                return ResourceManager.GetString("Welcome_PasteCode_Command_Text", resourceCulture);
            }
        }
        
        public static string Welcome_RegistrationCode_Label {
            get {
                return ResourceManager.GetString("Welcome_RegistrationCode_Label", resourceCulture);
            }
        }
        
        public static string Welcome_RegistrationCode_Title {
            get {
                return ResourceManager.GetString("Welcome_RegistrationCode_Title", resourceCulture);
            }
        }
        
        public static string Welcome_RegistrationCode_Watermark {
            get {
                return ResourceManager.GetString("Welcome_RegistrationCode_Watermark", resourceCulture);
            }
        }
        
        public static string Welcome_SendACode_Label {
            get {
                return ResourceManager.GetString("Welcome_SendACode_Label", resourceCulture);
            }
        }
        
        public static string Welcome_StartTrial_Label {
            get {
                return ResourceManager.GetString("Welcome_StartTrial_Label", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_ExtendSub1 {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_ExtendSub1", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_ExtendSub2 {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_ExtendSub2", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_ExtendSub2a {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_ExtendSub2a", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_ExtendSub3 {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_ExtendSub3", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_ExtendSubEmail {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_ExtendSubEmail", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_HaveCodeHeader {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_HaveCodeHeader", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_RemainAnon {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_RemainAnon", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_Sub1 {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_Sub1", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_Sub2 {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_Sub2", resourceCulture);
            }
        }
        
        public static string Welcome_UserRegistration_Title {
            get {
                return ResourceManager.GetString("Welcome_UserRegistration_Title", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_Failed_Text {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_Failed_Text", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_Label {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_Label", resourceCulture);
            }
        }
        
        public static string Welcome_WhereDidYouHear_Watermark {
            get {
                return ResourceManager.GetString("Welcome_WhereDidYouHear_Watermark", resourceCulture);
            }
        }
    }
}
