/*
 * Plain data holders for dialog and platform calls: install campaign values with their key names,
 * file picker results and options, and file type filters. FilePickerDialogOptions adds filters and
 * multiselect to the folder options. Both of its list properties start empty rather than null.
 */
using NLog;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Licensing;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System.Collections.Generic;

namespace Nordetia.Core.Services.Platform
{
    public class InstallCampaignParameters
    {
        public const string CampaignKeyName = "Campaign";
        public const string SourceKeyName = "Source";
        public const string PubIdKeyName = "PubId";
        public const string TemplateIdKeyName = "TemplateId";

        public string Campaign { get; set; } 
        public string Source { get; set; } 
        public string PubId { get; set; } 
        public string TemplateId { get; set; }
    }

    public class FilePickerDialogResult
    {
        public DialogResult DialogResult { get; set; }
        public string SelectedPath { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can read it without a null check even when nothing
        /// was selected.
        /// </summary>
        public IList<string> SelectedPaths { get; set; } = new List<string>();
    }

    public class FileTypeFilter
    { 
        public string DisplayName { get; set; }
        public string ExtensionList { get; set; }
    }

    public class FolderPickerDialogOptions
    {
        /// <summary>
        /// Used as the title whenever a caller does not set one.
        /// </summary>
        public string Title { get; set; } = "Folder Picker";
        public string InitialDirectory { get; set; } 
    }

    public class FilePickerDialogOptions : FolderPickerDialogOptions
    {
        public List<FileTypeFilter> FileTypeFilters { get; set; }
        public bool Multiselect { get; set; }

        public FilePickerDialogOptions()
        {
            FileTypeFilters = new List<FileTypeFilter>();
        }
    }
}
