// Stands in for the Windows API Code Pack dialogs (not served): the common open dialog, shown
// through WPF's own OpenFileDialog and OpenFolderDialog.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    /// <summary>
    /// A named file type filter. The extension list may be written "jpg,png", ".jpg;.png" or
    /// "*.jpg;*.png".
    /// </summary>
    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            Extensions = new Collection<string>((extensionList ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim().TrimStart('*').TrimStart('.'))
                .Where(e => e.Length > 0)
                .ToList());
        }

        public string DisplayName { get; set; }

        public Collection<string> Extensions { get; }

        /// <summary>
        /// The filter in the "Name|*.a;*.b" form of the WPF dialogs.
        /// </summary>
        internal string ToFilterString()
        {
            string patterns = Extensions.Count == 0 ? "*.*" : string.Join(";", Extensions.Select(e => "*." + e));
            return DisplayName + "|" + patterns;
        }
    }

    public class CommonFileDialogFilterCollection : Collection<CommonFileDialogFilter>
    {
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public CommonOpenFileDialog(string name)
        {
            Title = name;
        }

        public string Title { get; set; }

        public string InitialDirectory { get; set; }

        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// Shell items that are not files (libraries, devices) are never offered by the stand-in.
        /// </summary>
        public bool AllowNonFileSystemItems { get; set; }

        public bool Multiselect { get; set; }

        public bool EnsureFileExists { get; set; }

        public CommonFileDialogFilterCollection Filters { get; } = new CommonFileDialogFilterCollection();

        /// <summary>
        /// The chosen file or folder after ShowDialog returned Ok.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog(Window ownerWindow)
        {
            bool? accepted;
            if (IsFolderPicker)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = Title,
                    InitialDirectory = InitialDirectory,
                    Multiselect = Multiselect
                };
                accepted = ownerWindow != null ? dialog.ShowDialog(ownerWindow) : dialog.ShowDialog();
                FileName = accepted == true ? dialog.FolderName : null;
            }
            else
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = Title,
                    InitialDirectory = InitialDirectory,
                    Multiselect = Multiselect,
                    CheckFileExists = EnsureFileExists,
                    Filter = string.Join("|", Filters.Select(f => f.ToFilterString()))
                };
                accepted = ownerWindow != null ? dialog.ShowDialog(ownerWindow) : dialog.ShowDialog();
                FileName = accepted == true ? dialog.FileName : null;
            }
            return accepted == true ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }

        public void Dispose()
        {
        }
    }
}
