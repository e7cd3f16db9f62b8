// Stand-in for the Windows API Code Pack's CommonOpenFileDialog: only what TransferWindow calls.
// It hands the work on to System.Windows.Forms: OpenFileDialog, or FolderBrowserDialog for a folder.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Offers only Ok and Cancel, unlike the Code Pack enum, which also has None.
    /// </summary>
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private Forms.CommonDialog dialog;

        public bool EnsurePathExists { get; set; }

        public bool EnsureValidNames { get; set; }

        public bool IsFolderPicker { get; set; }

        public bool Multiselect { get; set; }

        public bool RestoreDirectory { get; set; }

        public bool ShowPlacesList { get; set; }

        public string Title { get; set; }

        public string InitialDirectory { get; set; }

        public string FileName { get; private set; }

        public IEnumerable<string> FileNames { get; private set; } = new string[0];

        public CommonFileDialogResult ShowDialog(Window ownerWindow)
        {
            var owner = new OwnerHandle(new WindowInteropHelper(ownerWindow).Handle);
            // Folder mode reads only Title and InitialDirectory, ignoring EnsurePathExists,
            // EnsureValidNames, Multiselect and RestoreDirectory, and ShowPlacesList is never
            // read, whereas the Code Pack dialog applies them.
            if (IsFolderPicker)
            {
                var folderDialog = new Forms.FolderBrowserDialog
                {
                    Description = Title,
                    SelectedPath = InitialDirectory ?? ""
                };
                dialog = folderDialog;
                if (folderDialog.ShowDialog(owner) != Forms.DialogResult.OK)
                    return CommonFileDialogResult.Cancel;
                FileName = folderDialog.SelectedPath;
                FileNames = new[] { FileName };
            }
            else
            {
                var fileDialog = new Forms.OpenFileDialog
                {
                    CheckPathExists = EnsurePathExists,
                    ValidateNames = EnsureValidNames,
                    Multiselect = Multiselect,
                    RestoreDirectory = RestoreDirectory,
                    Title = Title,
                    InitialDirectory = InitialDirectory ?? ""
                };
                dialog = fileDialog;
                if (fileDialog.ShowDialog(owner) != Forms.DialogResult.OK)
                    return CommonFileDialogResult.Cancel;
                FileName = fileDialog.FileName;
                FileNames = fileDialog.FileNames;
            }
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
            dialog?.Dispose();
            dialog = null;
        }

        private class OwnerHandle : Forms.IWin32Window
        {
            public OwnerHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
