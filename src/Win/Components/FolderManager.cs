/*
 * Resolves the application's working folders to full paths, taken from a stored setting, a
 * built-in default, or both, and checks that a candidate can be read or, after creating it,
 * written. Every property goes through GetDirectory, which tries the given folder and then the
 * fallback and returns the first that passes, or null when none does. The read and write checks
 * inspect the directory's access control rules rather than attempting real I/O. ShowDialog shows a
 * folder picker over the main window, blocking full-screen while it is open, and puts the chosen
 * path into a text box.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using MediaPlayer.Shared.Components;

namespace MediaPlayer.Win.Components
{
    public static class FolderManager
    {
        public static string ApplicationDataFolder
        {
            get
            {
                // No setting applies here, so only the default is tried, and it is created if
                // missing.
                var directory = GetDirectory(DirectoryType.Writable, Defaults.DefaultApplicationDataFolder);

                return directory?.FullName;
            }
        }

        public static string LocalApplicationDataFolder
        {
            get
            {
                var directory = GetDirectory(DirectoryType.Writable, Defaults.DefaultLocalApplicationDataFolder);

                return directory?.FullName;
            }
        }

        public static string OpenFileFolder
        {
            get
            {
                // If the stored value is blank or fails the readable check,
                // Defaults.DefaultOpenFileFolder is used instead.
                var directory =
                    GetDirectory(DirectoryType.Readable, Settings.Instance.Get("openFileFolder", ""),
                        Defaults.DefaultOpenFileFolder);

                return directory?.FullName;
            }
        }

        public static string OpenTorrentFileFolder
        {
            get
            {
                // Falls back to the same default as OpenFileFolder when its own setting is blank
                // or unusable.
                var directory =
                    GetDirectory(DirectoryType.Readable, Settings.Instance.Get("openTorrentFileFolder", ""),
                        Defaults.DefaultOpenFileFolder);

                return directory?.FullName;
            }
        }

        public static string OpenIptvFileFolder
        {
            get
            {
                var directory =
                    GetDirectory(DirectoryType.Readable, Settings.Instance.Get("openIptvFileFolder", ""),
                        Defaults.DefaultOpenFileFolder);

                return directory?.FullName;
            }
        }

        public static string SnapshotsFolder
        {
            get
            {
                // Writable mode creates the folder if missing, so reading this property can create
                // the configured path on disk.
                var directory =
                    GetDirectory(DirectoryType.Writable, Settings.Instance.Get("snapshotsFolder", ""),
                        Defaults.DefaultSnapshotsFolder);

                return directory?.FullName;
            }
        }

        public static string TorrentsFolder
        {
            get
            {
                var directory =
                    GetDirectory(DirectoryType.Writable, Settings.Instance.Get("torrentsFolder", ""),
                        Defaults.DefaultTorrentsFolder);

                return directory?.FullName;
            }
        }

        public static string TorrentFilesFolder
        {
            get
            {
                // Torrent files only need to be readable, so unlike TorrentsFolder a missing
                // folder is not created here.
                var directory =
                    GetDirectory(DirectoryType.Readable, Settings.Instance.Get("torrentFilesFolder", ""),
                        Defaults.DefaultTorrentFilesFolder);

                return directory?.FullName;
            }
        }

        public static string IptvTmpFolder
        {
            get
            {
                var directory = GetDirectory(DirectoryType.Writable, Defaults.DefaultIptvTmpFolder);

                return directory?.FullName;
            }
        }

        public static string IptvIconsFolder
        {
            get
            {
                var directory = GetDirectory(DirectoryType.Writable, Defaults.DefaultIptvIconsFolder);

                return directory?.FullName;
            }
        }

        public static string IptvEpgFolder
        {
            get
            {
                var directory = GetDirectory(DirectoryType.Writable, Defaults.DefaultIptvEpgFolder);

                return directory?.FullName;
            }
        }

        /// <summary>
        /// Tries directory, then defaultDirectory, and returns the first that qualifies, else null.
        /// Readable mode accepts only an existing folder whose rules grant read; Writable mode
        /// calls CreateDirectory first, so a candidate may be created even if the later rule check
        /// rejects it. Any exception, such as an invalid path or denied creation, moves on to the
        /// next candidate.
        /// </summary>
        public static DirectoryInfo GetDirectory(DirectoryType directoryType, string directory,
            string defaultDirectory = null)
        {
            var directories = new[] {directory, defaultDirectory};

            foreach (var dir in directories)
            {
                // Skips a null default and blank settings, so an empty setting goes straight to
                // the default entry.
                if (string.IsNullOrWhiteSpace(dir))
                    continue;

                try
                {
                    if (directoryType == DirectoryType.Readable)
                    {
                        var dirInfo = new DirectoryInfo(dir);

                        if (dirInfo.Exists && IsDirectoryReadable(dirInfo.FullName))
                            return dirInfo;
                    }

                    if (directoryType == DirectoryType.Writable)
                    {
                        // CreateDirectory returns the folder as it is when it already exists, so
                        // this is also the lookup.
                        var dirInfo = Directory.CreateDirectory(dir);
                        
                        if (dirInfo.Exists && IsDirectoryWritable(dirInfo.FullName))
                            return dirInfo;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            return null;
        }

        /// <summary>
        /// Scans explicit and inherited rules for every identity; a rule counts only if it carries
        /// every Read bit. Returns true only when at least one such rule allows and none denies, so
        /// a matching Deny for any identity makes the folder unreadable. An exception stops the
        /// scan, and the result reflects only the rules seen before it.
        /// </summary>
        public static bool IsDirectoryReadable(string directoryPath)
        {
            var isAllow = false;
            var isDeny = false;

            try
            {
                var acl = Directory.GetAccessControl(directoryPath);

                var accessRules =
                    acl?.GetAccessRules(true, true, typeof(SecurityIdentifier));

                if (accessRules == null)
                    return false;

                foreach (FileSystemAccessRule rule in accessRules)
                {
                    // Read is a composite of several bits; a rule granting only part of them, such
                    // as ReadData alone, is skipped.
                    if ((FileSystemRights.Read & rule.FileSystemRights) !=
                        FileSystemRights.Read)
                        continue;

                    if (rule.AccessControlType == AccessControlType.Allow)
                        isAllow = true;
                    else if (rule.AccessControlType == AccessControlType.Deny)
                        isDeny = true;
                }
            }
            catch (Exception)
            {
                /*ignored*/
            }

            return isAllow && !isDeny;
        }

        /// <summary>
        /// Same rule scan as IsDirectoryReadable, but against the composite Write right.
        /// </summary>
        public static bool IsDirectoryWritable(string directoryPath)
        {
            var isAllow = false;
            var isDeny = false;

            try
            {
                var acl = Directory.GetAccessControl(directoryPath);
                var accessRules =
                    acl?.GetAccessRules(true, true, typeof(SecurityIdentifier));

                if (accessRules == null)
                    return false;

                foreach (FileSystemAccessRule rule in accessRules)
                {
                    if ((FileSystemRights.Write & rule.FileSystemRights) !=
                        FileSystemRights.Write)
                        continue;

                    if (rule.AccessControlType == AccessControlType.Allow)
                        isAllow = true;
                    else if (rule.AccessControlType == AccessControlType.Deny)
                        isDeny = true;
                }
            }
            catch (Exception)
            {
                /*ignored*/
            }

            return isAllow && !isDeny;
        }

        /// <summary>
        /// Tries to open the file for reading with no sharing; any IOException, including one for a
        /// missing file, reports it as locked. Exceptions that are not IOException are not caught
        /// here.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // Closes the probe handle at once so the check itself does not keep the file
                // locked.
                stream?.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Does nothing if there is no main window. On OK the picked folder's path replaces
        /// formField's text; on cancel the field is left unchanged.
        /// </summary>
        public static void ShowDialog(string title, string initialDirectory, TextBox formField)
        {
            var mainWindow = (MainWindow) System.Windows.Application.Current.MainWindow;

            if (mainWindow == null)
                return;

            mainWindow.BlockFullScreen = true;

            // Disposed once it closes, with the shell dialog it holds.
            using (var dialog = new CommonOpenFileDialog
            {
                Title = title,
                IsFolderPicker = true,
                InitialDirectory = initialDirectory,

                AddToMostRecentlyUsedList = true,
                AllowNonFileSystemItems = false,
                DefaultDirectory = "",
                EnsureFileExists = true,
                EnsurePathExists = true,
                EnsureReadOnly = false,
                EnsureValidNames = true,
                Multiselect = false,
                ShowPlacesList = true
            })
            {
                // FileName holds the selected folder because IsFolderPicker is set.
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                    formField.Text = dialog.FileName;
            }

            mainWindow.BlockFullScreen = false;
            mainWindow.DialogWindow.Focus();
        }

        /// <summary>
        /// Selects the check GetDirectory applies: Readable needs an existing folder, Writable
        /// creates it first.
        /// </summary>
        public enum DirectoryType
        {
            Readable,
            Writable
        }
    }
}
