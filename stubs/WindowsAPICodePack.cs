// Stand-in for the Windows API Code Pack's common file dialog, which no registry here serves.
// It is a folder picker only, handing on to Windows Forms' FolderBrowserDialog; the README
// names it.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonOpenFileDialog : IDisposable
    {
        public string Title { get; set; }
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; }
        public bool AllowNonFileSystemItems { get; set; }
        public string DefaultDirectory { get; set; }
        public bool EnsureFileExists { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureReadOnly { get; set; }
        public bool EnsureValidNames { get; set; }
        public bool Multiselect { get; set; }
        public bool ShowPlacesList { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory ?? DefaultDirectory ?? "" })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return CommonFileDialogResult.Cancel;
                }

                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }

        /// <summary>
        /// Holds nothing to release: ShowDialog disposes its folder browser itself.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
