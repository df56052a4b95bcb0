/*
 * Defines the main window's routed UI commands with their keyboard shortcuts and the handlers
 * behind them. BindCommandsToWindow attaches each command to a window's CommandBindings so menus,
 * buttons and keys can raise it. Every handler acts on one MainWindow captured in a static field,
 * forwarding to its playlists, player, volume control or dialogs. The open commands read an
 * optional "add" parameter that decides between adding to a playlist and opening one, and the file
 * pickers store the chosen file's folder in the settings. Most commands can always execute; only
 * the snapshot and leave-full-screen commands depend on player or window state.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Win.Controls.Dialogs;
using Vlc.DotNet.Core.Interops.Signatures;
using MediaPlayer.Win.Components;


namespace MediaPlayer.Win {
    public static class CustomCommands {
        /// <summary>
        /// Captured once when the class's static fields are initialized, so the class must not be
        /// touched before Application.Current.MainWindow holds the MainWindow; a null captured
        /// there stays null for every handler.
        /// </summary>
        private static readonly MainWindow MainWindow = (MainWindow)Application.Current.MainWindow;

        /// <summary>
        /// Each command is built from its display text, name, owning type and the key gestures that
        /// raise it once it is bound; Ctrl+O opens media files.
        /// </summary>
        public static readonly RoutedUICommand OpenFile = new RoutedUICommand("OpenFile", "OpenFile", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.O, ModifierKeys.Control)
        });
        private static void OpenFileCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        /// <summary>
        /// BlockFullScreen is raised while the modal picker is open and lowered after it closes,
        /// whether or not files were chosen.
        /// </summary>
        private static void OpenFileCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.BlockFullScreen = true;
            var openFileDialog = new OpenFileDialog {
                Multiselect = true,
                Filter = "Video and Audio Files|*|All files (*)|*",
                InitialDirectory = FolderManager.OpenFileFolder,
            };

            if (openFileDialog.ShowDialog() == true) {
                var fileNames = openFileDialog.FileNames;
                // Only a parameter whose string form is exactly "add" passes true; a null
                // parameter or any other value, such as "open", passes false.
                var addToPlaylist = e?.Parameter != null && e.Parameter.ToString() == "add";
                // With several files selected, FileName is the first one, and its folder is saved
                // under openFileFolder.
                Settings.Instance.Set("openFileFolder", Path.GetDirectoryName(openFileDialog.FileName));
                MainWindow.Playlist.MediaPlaylist.OpenFiles(fileNames, addToPlaylist);
            }
            MainWindow.BlockFullScreen = false;
        }


        public static readonly RoutedUICommand OpenUrl = new RoutedUICommand("OpenUrl", "OpenUrl", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.U, ModifierKeys.Control)
        });
        private static void OpenUrlCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        private static void OpenUrlCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            // One "add" test picks both the dialog title and the flag handed to the OpenUrl
            // dialog, which the main window shows.
            var add = e.Parameter != null && e.Parameter.ToString() == "add";
            var title = Lc._("Add Url");
            if (!add) {
                title = Lc._("Open Url");
            }
            MainWindow.ShowDialog(new OpenUrl(add), title);
        }


        /// <summary>
        /// Ctrl+T opens torrent files; Alt+T belongs to TakeSnapshot, so the modifier tells them
        /// apart.
        /// </summary>
        public static readonly RoutedUICommand OpenTorrentFile = new RoutedUICommand("OpenTorrentFile", "OpenTorrentFile", typeof(CustomCommands), new InputGestureCollection() {
            new KeyGesture(Key.T, ModifierKeys.Control)
        });
        private static void OpenTorrentFileCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        /// <summary>
        /// async void lets the handler await the torrent load; BlockFullScreen therefore stays
        /// raised until OpenFilesAsync completes, not only while the picker is open.
        /// </summary>
        private static async void OpenTorrentFileCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.BlockFullScreen = true;
            var openFileDialog = new OpenFileDialog {
                Multiselect = true,
                Filter = "Torrent Files (*.torrent)|*.torrent|All files (*)|*",
                InitialDirectory = FolderManager.OpenTorrentFileFolder,
            };

            if (openFileDialog.ShowDialog() == true) {
                var fileNames = openFileDialog.FileNames;
                var addToPlaylist = e?.Parameter != null && e.Parameter.ToString() == "add";
                Settings.Instance.Set("openTorrentFileFolder", Path.GetDirectoryName(openFileDialog.FileName));
                await MainWindow.Playlist.TorrentPlaylist.OpenFilesAsync(fileNames, addToPlaylist);
            }
            MainWindow.BlockFullScreen = false;
        }


        /// <summary>
        /// Created with an empty gesture collection, so no keyboard shortcut raises this command.
        /// </summary>
        public static readonly RoutedUICommand OpenTorrentUrl = new RoutedUICommand("OpenTorrentUrl", "OpenTorrentUrl", typeof(CustomCommands), new InputGestureCollection {
        });
        private static void OpenTorrentUrlCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        private static void OpenTorrentUrlCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            // The same "add" test as OpenUrl, here choosing the torrent URL titles and the flag
            // for the OpenTorrentUrl dialog.
            var add = e.Parameter != null && e.Parameter.ToString() == "add";
            var title = Lc._("Add Torrent Url");
            if (!add) {
                title = Lc._("Open Torrent Url");
            }

            MainWindow.ShowDialog(new OpenTorrentUrl(add), title);
        }


        /// <summary>
        /// Ctrl+M opens a magnet link; Alt+M is taken by MuteButtonClick.
        /// </summary>
        public static readonly RoutedUICommand OpenMagnetLink = new RoutedUICommand("OpenMagnetLink", "OpenMagnetLink", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.M, ModifierKeys.Control)
        });
        private static void OpenMagnetLinkCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        private static void OpenMagnetLinkCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            var add = e.Parameter != null && e.Parameter.ToString() == "add";
            var title = Lc._("Add Magnet Link");
            if (!add) {
                title = Lc._("Open Magnet Link");
            }

            MainWindow.ShowDialog(new OpenMagnetLink(add), title);
        }


        /// <summary>
        /// No key gesture either; it is raised only where the command is bound to a control.
        /// </summary>
        public static readonly RoutedUICommand OpenIptvFile = new RoutedUICommand("OpenIptvFile", "OpenIptvFile", typeof(CustomCommands), new InputGestureCollection() {
        });
        private static void OpenIptvFileCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        /// <summary>
        /// Single selection only; the chosen playlist file is always opened with true, and
        /// BlockFullScreen stays raised until the load completes.
        /// </summary>
        private static async void OpenIptvFileCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.BlockFullScreen = true;
            var openFileDialog = new OpenFileDialog {
                Multiselect = false,
                Filter = "Channels playlist (*.m3u;*.m3u8)|*.m3u;*.m3u8|All files (*)|*",
                InitialDirectory = FolderManager.OpenIptvFileFolder,
            };

            if (openFileDialog.ShowDialog() == true) {
                var fileName = openFileDialog.FileName;
                Settings.Instance.Set("openIptvFileFolder", Path.GetDirectoryName(openFileDialog.FileName));
                await MainWindow.Playlist.IptvPlaylist.OpenFileAsync(fileName, true);
            }
            MainWindow.BlockFullScreen = false;
        }

        public static readonly RoutedUICommand OpenIptvUrl = new RoutedUICommand("OpenIptvUrl", "OpenIptvUrl", typeof(CustomCommands), new InputGestureCollection {
        });
        private static void OpenIptvUrlCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        private static void OpenIptvUrlCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            // Unlike the other URL commands it reads no "add" parameter, so the title and dialog
            // never change.
            var title = Lc._("Open channels playlist url");
            MainWindow.ShowDialog(new OpenIptvUrl(), title);
        }


        /// <summary>
        /// Alt+F4 runs Exit, which shuts down the whole application instead of closing only the
        /// window that got the key, so App's exit cleanup runs.
        /// </summary>
        public static readonly RoutedUICommand Exit = new RoutedUICommand("Exit", "Exit", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.F4, ModifierKeys.Alt)
        });
        public static void ExitCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        public static void ExitCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            Application.Current.Shutdown();
        }


        public static readonly RoutedUICommand TakeSnapshot = new RoutedUICommand("TakeSnapshot", "TakeSnapshot", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.T, ModifierKeys.Alt)
        });
        private static void TakeSnapshotCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            // Enabled only when a VLC control and media player exist, a snapshots folder is set
            // and the state is Playing or Paused; stopped or opening media disables both the
            // command and Alt+T.
            e.CanExecute = MainWindow.PlayerControl.VlcControl != null && MainWindow.MediaPlayer != null && !string.IsNullOrEmpty(FolderManager.SnapshotsFolder) &&
                (MainWindow.MediaPlayer.State == MediaStates.Playing || MainWindow.MediaPlayer.State == MediaStates.Paused);
        }
        private static void TakeSnapshotCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            // The name is the current local time in ticks (100-nanosecond units), for example
            // 638000000000000000.jpg, so later snapshots get larger names.
            var snapshotFile = new FileInfo(FolderManager.SnapshotsFolder + "\\" + DateTime.Now.Ticks + ".jpg");
            MainWindow.MediaPlayer.TakeSnapshot(snapshotFile);
        }


        /// <summary>
        /// F5 and the media Play/Pause key both run the main window's play button logic.
        /// </summary>
        public static readonly RoutedUICommand PlayButtonClick = new RoutedUICommand("PlayButtonClick", "PlayButtonClick", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.F5),
            new KeyGesture(Key.MediaPlayPause)
        });
        public static void PlayButtonClickCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        public static void PlayButtonClickCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.PlayButtonClick();
        }


        public static readonly RoutedUICommand StopButtonClick = new RoutedUICommand("StopButtonClick", "StopButtonClick", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.F6),
            new KeyGesture(Key.MediaStop)
        });
        public static void StopButtonClickCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        public static void StopButtonClickCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.StopButtonClick();
        }


        /// <summary>
        /// Key.Prior is Page Up, and Key.Next in NextButtonClick is Page Down, so those keys step
        /// through the playlist alongside the media track keys.
        /// </summary>
        public static readonly RoutedUICommand PreviousButtonClick = new RoutedUICommand("PreviousButtonClick", "PreviousButtonClick", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.MediaPreviousTrack),
            new KeyGesture(Key.Prior)
        });
        public static void PreviousButtonClickCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        public static void PreviousButtonClickCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.PreviousButtonClick();
        }


        public static readonly RoutedUICommand NextButtonClick = new RoutedUICommand("NextButtonClick", "NextButtonClick", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.MediaNextTrack),
            new KeyGesture(Key.Next)
        });
        public static void NextButtonClickCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        public static void NextButtonClickCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.NextButtonClick();
        }


        /// <summary>
        /// Backspace and the browser Back key go back by the play log, separate from the Previous
        /// button.
        /// </summary>
        public static readonly RoutedUICommand PlayPreviousByLog = new RoutedUICommand("PlayPreviousByLog", "PlayPreviousByLog", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.Back),
            new KeyGesture(Key.BrowserBack)
        });
        public static void PlayPreviousByLogCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        public static void PlayPreviousByLogCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.PlayPreviousByLog();
        }


        /// <summary>
        /// Alt+M toggles mute through the volume control rather than the main window itself.
        /// </summary>
        public static readonly RoutedUICommand MuteButtonClick = new RoutedUICommand("MuteButtonClick", "MuteButtonClick", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.M, ModifierKeys.Alt)
        });
        public static void MuteButtonClickCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        public static void MuteButtonClickCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.VolumeControl.MuteButtonClick();
        }


        /// <summary>
        /// F11 toggles both ways; Escape in ExitFullScreen only leaves full screen.
        /// </summary>
        public static readonly RoutedUICommand ToggleFullScreen = new RoutedUICommand("ToggleFullScreen", "ToggleFullScreen", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.F11)
        });
        public static void ToggleFullScreenCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }
        public static void ToggleFullScreenCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.ToggleFullscreen();
        }


        public static readonly RoutedUICommand ExitFullScreen = new RoutedUICommand("ExitFullScreen", "ExitFullScreen", typeof(CustomCommands), new InputGestureCollection {
            new KeyGesture(Key.Escape)
        });
        public static void ExitFullScreenCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            // Outside full screen Escape is disabled and does nothing here; inside it, execution
            // calls the same toggle, which then leaves full screen.
            e.CanExecute = MainWindow.IsFullScreen;
        }
        public static void ExitFullScreenCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            MainWindow.ToggleFullscreen();
        }


        /// <summary>
        /// A command works in a window only after it is bound here; its listed gestures then become
        /// active for that window, and its CanExecute decides whether they run. The private
        /// handlers are reached through these delegates.
        /// </summary>
        public static void BindCommandsToWindow(Window window) {
            window.CommandBindings.Add(new CommandBinding(OpenFile, OpenFileCommand_Executed, OpenFileCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(OpenUrl, OpenUrlCommand_Executed, OpenUrlCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(OpenTorrentFile, OpenTorrentFileCommand_Executed, OpenTorrentFileCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(OpenTorrentUrl, OpenTorrentUrlCommand_Executed, OpenTorrentUrlCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(OpenMagnetLink, OpenMagnetLinkCommand_Executed, OpenMagnetLinkCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(OpenIptvFile, OpenIptvFileCommand_Executed, OpenIptvFileCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(OpenIptvUrl, OpenIptvUrlCommand_Executed, OpenIptvUrlCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(Exit, ExitCommand_Executed, ExitCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(TakeSnapshot, TakeSnapshotCommand_Executed, TakeSnapshotCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(PlayButtonClick, PlayButtonClickCommand_Executed, PlayButtonClickCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(StopButtonClick, StopButtonClickCommand_Executed, StopButtonClickCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(PreviousButtonClick, PreviousButtonClickCommand_Executed, PreviousButtonClickCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(NextButtonClick, NextButtonClickCommand_Executed, NextButtonClickCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(PlayPreviousByLog, PlayPreviousByLogCommand_Executed, PlayPreviousByLogCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(MuteButtonClick, MuteButtonClickCommand_Executed, MuteButtonClickCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(ToggleFullScreen, ToggleFullScreenCommand_Executed, ToggleFullScreenCommand_CanExecute));
            window.CommandBindings.Add(new CommandBinding(ExitFullScreen, ExitFullScreenCommand_Executed, ExitFullScreenCommand_CanExecute));
        }
    }
}
