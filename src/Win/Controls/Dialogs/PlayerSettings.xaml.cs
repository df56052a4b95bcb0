/*
 * Loads stored player, torrent and IPTV settings into the dialog's controls when the dialog is
 * shown, and writes back only the values the user changed when Save is clicked.
 * PlayerSettings_Loaded reads each key through Settings.Instance.Get with a default and parses
 * booleans and integers. It then wires checkbox handlers that enable or disable dependent options.
 * SaveButton_OnClick compares each control with the stored value, or with the FolderManager
 * folder, and calls Settings.Instance.Set on each difference, telling the main window about
 * changes that must take effect at once. Changed EPG sources restart the IPTV EPG updater through
 * a CancellationTokenSource held on the main window's playlist, which the Start EPG updater button
 * also replaces.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Win.Components;
using MediaPlayer.Win.Controls.FormFields;

// ReSharper disable InconsistentNaming

namespace MediaPlayer.Win.Controls.Dialogs
{
    public partial class PlayerSettings : DialogBase
    {
        /// <summary>
        /// Taken from the application's main window when the dialog is constructed; the cast throws
        /// InvalidCastException if that window is not a MainWindow. Save and the EPG button reach
        /// the playlist, overlay and torrent callbacks through it.
        /// </summary>
        private readonly MainWindow _mainWindow = (MainWindow) Application.Current.MainWindow;

        /// <summary>
        /// The controls are created here but filled by PlayerSettings_Loaded, which runs once the
        /// dialog has been loaded.
        /// </summary>
        public PlayerSettings()
        {
            InitializeComponent();
            Loaded += PlayerSettings_Loaded;
        }

        /// <summary>
        /// Boolean keys go through bool.Parse, which accepts "true" or "false" in any letter case;
        /// any other stored text throws FormatException and leaves the remaining controls unfilled.
        /// Integer keys are parsed with the invariant culture, so a stored "180" reads as 180
        /// whatever the user's locale.
        /// </summary>
        private void PlayerSettings_Loaded(object sender, RoutedEventArgs e)
        {
            // The Checked and Unchecked handlers are attached only after IsChecked is set from
            // storage, so this first assignment does not run them; the dependent control's
            // IsEnabled is computed by hand on the following lines instead.
            AutostartPlayer.IsChecked = bool.Parse(Settings.Instance.Get("autostartPlayer", "false"));
            AutostartPlayer.Checked += AutostartPlayer_Checked;
            AutostartPlayer.Unchecked += AutostartPlayer_Checked;
            StartMinimized.IsChecked = bool.Parse(Settings.Instance.Get("startMinimized", "false"));
            // Both clauses come down to IsChecked == true: a null (indeterminate) or false state
            // disables StartMinimized, and true enables it.
            StartMinimized.IsEnabled = AutostartPlayer?.IsChecked != null && AutostartPlayer.IsChecked == true;
            AutostartApiServer.IsChecked = bool.Parse(Settings.Instance.Get("autostartApiServer", "false"));
            CloseToTray.IsChecked = bool.Parse(Settings.Instance.Get("closeToTray", "false"));
            AutoCheckUpdates.IsChecked = bool.Parse(Settings.Instance.Get("autoCheckUpdates", "true"));
            UseGpuAcceleration.IsChecked = bool.Parse(Settings.Instance.Get("useGpuAcceleration", "false"));
            DefaultAudioTrack.Text = Settings.Instance.Get("defaultAudioTrack", "");
            DefaultSubtitles.Text = Settings.Instance.Get("defaultSubtitles", "");
            PlaybackNetworkCaching.NumberValue =
                int.Parse(Settings.Instance.Get("playbackNetworkCaching", "5"), CultureInfo.InvariantCulture);
            // Folder fields come from FolderManager rather than from a settings key, and Save
            // compares against the same property, so a folder the user did not touch is never
            // written.
            SnapshotsFolder.Text = FolderManager.SnapshotsFolder;
            HideControlsAfterSeconds.NumberValue =
                int.Parse(Settings.Instance.Get("hideControlsAfterSeconds", "2"), CultureInfo.InvariantCulture);
            IgnoreMousePositionToHideControls.IsChecked =
                bool.Parse(Settings.Instance.Get("ignoreMousePositionToHideControls", "false"));
            // The stored text, "no" when the key is absent, is selected among
            // Defaults.CurrentTimeCorners; Save casts SelectedValue back to string to compare it.
            ShowCurrentTime.ItemsSource = Defaults.CurrentTimeCorners;
            ShowCurrentTime.SelectedValue = Settings.Instance.Get("showCurrentTime", "no");
            TorrentDownloadSpeedLimit.NumberValue =
                int.Parse(Settings.Instance.Get("torrentDownloadSpeedLimit", "0"), CultureInfo.InvariantCulture);
            TorrentUploadSpeedLimit.NumberValue =
                int.Parse(Settings.Instance.Get("torrentUploadSpeedLimit", "0"), CultureInfo.InvariantCulture);
            TorrentsFolder.Text = FolderManager.TorrentsFolder;
            ClearTorrentsFolderOnExit.IsChecked =
                bool.Parse(Settings.Instance.Get("clearTorrentsFolderOnExit", "true"));
            TorrentFilesFolder.Text = FolderManager.TorrentFilesFolder;
            LoadTorrentFilesOnStart.IsChecked = bool.Parse(Settings.Instance.Get("loadTorrentFilesOnStart", "false"));
            AutoLoadLastIptvPlaylist.IsChecked = bool.Parse(Settings.Instance.Get("autoLoadLastIptvPlaylist", "true"));
            AutoLoadLastIptvPlaylist.Checked += AutoLoadLastIptvPlaylist_Checked;
            AutoLoadLastIptvPlaylist.Unchecked += AutoLoadLastIptvPlaylist_Checked;
            ContinueLastIptvPlaylistPlayback.IsChecked =
                bool.Parse(Settings.Instance.Get("continueLastIptvPlaylistPlayback", "true"));
            // Both IPTV playback options depend on AutoLoadLastIptvPlaylist, whose handler was
            // attached above; they start disabled unless that option was stored as true.
            ContinueLastIptvPlaylistPlayback.IsEnabled = AutoLoadLastIptvPlaylist?.IsChecked != null &&
                                                         AutoLoadLastIptvPlaylist.IsChecked == true;
            AutoStartLastIptvPlaylistPlayback.IsChecked =
                bool.Parse(Settings.Instance.Get("autoStartLastIptvPlaylistPlayback", "false"));
            AutoStartLastIptvPlaylistPlayback.IsEnabled = AutoLoadLastIptvPlaylist?.IsChecked != null &&
                                                          AutoLoadLastIptvPlaylist.IsChecked == true;
            AutoStartEpgUpdater.IsChecked = bool.Parse(Settings.Instance.Get("autoStartEpgUpdater", "true"));
            IptvPlaylistGridHideSeconds.NumberValue =
                int.Parse(Settings.Instance.Get("iptvPlaylistGridHideSeconds", "10"), CultureInfo.InvariantCulture);
            IptvChannelsIconsCacheExpireDays.NumberValue =
                int.Parse(Settings.Instance.Get("iptvChannelsIconsCacheExpireDays", "180"), CultureInfo.InvariantCulture);
            EnableIptvChannelsLog.IsChecked = bool.Parse(Settings.Instance.Get("enableIptvChannelsLog", "true"));
            EnableIptvChannelsLog.Checked += EnableIptvChannelsLog_Checked;
            EnableIptvChannelsLog.Unchecked += EnableIptvChannelsLog_Checked;
            ShowIptvWatchedChannelsPanel.IsChecked =
                bool.Parse(Settings.Instance.Get("showIptvWatchedChannelsPanel", "true"));
            ShowIptvWatchedChannelsPanel.IsEnabled = EnableIptvChannelsLog?.IsChecked != null &&
                                                     EnableIptvChannelsLog.IsChecked == true;
            IptvChannelsLogLength.NumberValue =
                int.Parse(Settings.Instance.Get("iptvChannelsLogLength", "100"), CultureInfo.InvariantCulture);
            IptvChannelsLogIgnoredCategories.Text = Settings.Instance.Get("iptvChannelsLogIgnoredCategories", "");
            UseIptvPlaylistIncludedEpgSource.IsChecked =
                bool.Parse(Settings.Instance.Get("useIptvPlaylistIncludedEpgSource", "true"));
            // EPG sources are stored as one line joined by " || " and shown one per line, so "a ||
            // b" becomes "a\nb"; Save reverses this.
            IptvEpgSources.Text = Settings.Instance.Get("iptvEpgSources", "")
                .Replace(" || ", "\n");
        }

        /// <summary>On 'AutostartPlayer' setting checked</summary>
        private void AutostartPlayer_Checked(object sender, RoutedEventArgs e)
        {
            // Used for both Checked and Unchecked, so the sender's current state decides the
            // result: checked enables StartMinimized, while unchecked or indeterminate disables
            // it. The stored startMinimized value is left unchanged.
            var checkBox = sender as CheckBox;

            StartMinimized.IsEnabled = checkBox?.IsChecked != null && checkBox.IsChecked == true;
        }

        /// <summary>On 'AutoLoadLastIptvPlaylist' setting checked</summary>
        private void AutoLoadLastIptvPlaylist_Checked(object sender, RoutedEventArgs e)
        {
            // Shared by Checked and Unchecked; both dependent IPTV checkboxes follow the sender's
            // state together and keep their own checked values while disabled.
            var checkBox = sender as CheckBox;

            ContinueLastIptvPlaylistPlayback.IsEnabled = checkBox?.IsChecked != null && checkBox.IsChecked == true;
            AutoStartLastIptvPlaylistPlayback.IsEnabled = checkBox?.IsChecked != null && checkBox.IsChecked == true;
        }

        /// <summary>On 'EnableIptvChannelsLog' setting checked</summary>
        private void EnableIptvChannelsLog_Checked(object sender, RoutedEventArgs e)
        {
            // Same pattern for the channels log: the watched-channels panel option can be edited
            // only while the log is enabled.
            var checkBox = sender as CheckBox;
            ShowIptvWatchedChannelsPanel.IsEnabled = checkBox?.IsChecked != null && checkBox.IsChecked == true;
        }

        /// <summary>On 'ChooseSnapshotsFolder' button click</summary>
        private void ChooseSnapshotsFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The text box is passed along with the current folder; Save later detects a change by
            // comparing that box's text with FolderManager.SnapshotsFolder.
            FolderManager.ShowDialog(Lc._("Select Snapshots folder"), FolderManager.SnapshotsFolder, SnapshotsFolder);
        }

        /// <summary>On 'ChooseTorrentsFolder' button click</summary>
        private void ChooseTorrentsFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            FolderManager.ShowDialog(Lc._("Select Torrents folder"), FolderManager.TorrentsFolder, TorrentsFolder);
        }

        /// <summary>On 'ChooseTorrentFilesFolder' button click</summary>
        private void ChooseTorrentFilesFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            FolderManager.ShowDialog(Lc._("Select .torrent files folder"), FolderManager.TorrentFilesFolder,
                TorrentFilesFolder);
        }

        /// <summary>On 'Save' button click</summary>
        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Autostart player
            if (AutostartPlayer.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("autostartPlayer", "false"))
            {
                // Booleans are compared and stored as lowercase text. A checked box gives "True",
                // lowered to "true", which matches the stored form, so unchanged values are not
                // rewritten.
                Settings.Instance.Set("autostartPlayer", AutostartPlayer.IsChecked.ToString().ToLower());
            }

            if (StartMinimized.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("startMinimized", "false"))
            {
                Settings.Instance.Set("startMinimized", StartMinimized.IsChecked.ToString().ToLower());
            }

            // The startup entry is refreshed on every save, not only when either box changed, so
            // it mirrors the two checkboxes as they stand now.
            if (AutostartPlayer.IsChecked == true)
            {
                // StartMinimized becomes a "/minimized" argument, or an empty one, for
                // StartupManager.Set.
                var minimized = StartMinimized.IsChecked == true ? "/minimized" : "";
                StartupManager.Set(minimized);
            }
            else
            {
                StartupManager.Delete();
            }

            if (AutostartApiServer.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("autostartApiServer", "false"))
            {
                Settings.Instance.Set("autostartApiServer", AutostartApiServer.IsChecked.ToString().ToLower());
            }

            if (CloseToTray.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("closeToTray", "false"))
            {
                Settings.Instance.Set("closeToTray", CloseToTray.IsChecked.ToString().ToLower());
            }

            if (AutoCheckUpdates.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("autoCheckUpdates", "true"))
            {
                Settings.Instance.Set("autoCheckUpdates", AutoCheckUpdates.IsChecked.ToString().ToLower());
            }

            if (UseGpuAcceleration.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("useGpuAcceleration", "false"))
            {
                // This key gets no Set call in this dialog; when the checkbox differs from the
                // stored value, the nullable value is handed to the main window's
                // ToggleGpuAcceleration.
                _mainWindow.ToggleGpuAcceleration(UseGpuAcceleration.IsChecked);
            }

            // Player
            if (DefaultAudioTrack.Text != Settings.Instance.Get("defaultAudioTrack", ""))
            {
                Settings.Instance.Set("defaultAudioTrack", DefaultAudioTrack.Text);
            }

            if (DefaultSubtitles.Text != Settings.Instance.Get("defaultSubtitles", ""))
            {
                Settings.Instance.Set("defaultSubtitles", DefaultSubtitles.Text);
            }

            // Numeric fields compare NumberValue with the parsed stored value. A stored "5" with
            // the field at 5 means no write, while the field at 10 writes "10".
            if (PlaybackNetworkCaching.NumberValue !=
                int.Parse(Settings.Instance.Get("playbackNetworkCaching", "5"), CultureInfo.InvariantCulture))
            {
                Settings.Instance.Set("playbackNetworkCaching", PlaybackNetworkCaching.NumberValue.ToString());
            }

            // Saved under the snapshotsFolder key, while the comparison uses
            // FolderManager.SnapshotsFolder, the same source the field was loaded from.
            if (SnapshotsFolder.Text != FolderManager.SnapshotsFolder)
            {
                Settings.Instance.Set("snapshotsFolder", SnapshotsFolder.Text);
            }

            if (HideControlsAfterSeconds.NumberValue !=
                int.Parse(Settings.Instance.Get("hideControlsAfterSeconds", "2"), CultureInfo.InvariantCulture))
            {
                Settings.Instance.Set("hideControlsAfterSeconds", HideControlsAfterSeconds.NumberValue.ToString());
            }

            if (IgnoreMousePositionToHideControls.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("ignoreMousePositionToHideControls", "false"))
            {
                Settings.Instance.Set("ignoreMousePositionToHideControls",
                    IgnoreMousePositionToHideControls.IsChecked.ToString().ToLower());
            }

            if ((string) ShowCurrentTime.SelectedValue != Settings.Instance.Get("showCurrentTime", "no"))
            {
                Settings.Instance.Set("showCurrentTime", (string) ShowCurrentTime.SelectedValue);
                // Called only after the new value is stored, and only when it changed, so the
                // overlay's current-time block is refreshed while the player is open.
                _mainWindow.PlayerControl.MediaControlOverlay.UpdateCurrentTimeBlock();
            }

            // Torrents
            var torrentSpeedLimitChanged = false;

            // Each limit is written on its own, but the shared flag lets the main window be told
            // once, with both current values, even when only one changed. Each limit defaults to
            // 0.
            if (TorrentDownloadSpeedLimit.NumberValue !=
                int.Parse(Settings.Instance.Get("torrentDownloadSpeedLimit", "0"), CultureInfo.InvariantCulture))
            {
                Settings.Instance.Set("torrentDownloadSpeedLimit", TorrentDownloadSpeedLimit.NumberValue.ToString());
                torrentSpeedLimitChanged = true;
            }

            if (TorrentUploadSpeedLimit.NumberValue !=
                int.Parse(Settings.Instance.Get("torrentUploadSpeedLimit", "0"), CultureInfo.InvariantCulture))
            {
                Settings.Instance.Set("torrentUploadSpeedLimit", TorrentUploadSpeedLimit.NumberValue.ToString());
                torrentSpeedLimitChanged = true;
            }

            if (torrentSpeedLimitChanged)
            {
                _mainWindow.OnTorrentSpeedLimitsChanged(TorrentDownloadSpeedLimit.NumberValue,
                    TorrentUploadSpeedLimit.NumberValue);
            }

            // A changed torrents folder is stored and also reported to the main window at once,
            // unlike the .torrent files folder below, which is only stored.
            if (TorrentsFolder.Text != FolderManager.TorrentsFolder)
            {
                Settings.Instance.Set("torrentsFolder", TorrentsFolder.Text);
                _mainWindow.OnTorrentsFolderChanged(TorrentsFolder.Text);
            }

            if (ClearTorrentsFolderOnExit.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("clearTorrentsFolderOnExit", "true"))
            {
                Settings.Instance.Set("clearTorrentsFolderOnExit",
                    ClearTorrentsFolderOnExit.IsChecked.ToString().ToLower());
            }

            if (TorrentFilesFolder.Text != FolderManager.TorrentFilesFolder)
            {
                Settings.Instance.Set("torrentFilesFolder", TorrentFilesFolder.Text);
            }

            if (LoadTorrentFilesOnStart.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("loadTorrentFilesOnStart", "false"))
            {
                Settings.Instance.Set("loadTorrentFilesOnStart",
                    LoadTorrentFilesOnStart.IsChecked.ToString().ToLower());
            }

            // Iptv
            if (AutoLoadLastIptvPlaylist.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("autoLoadLastIptvPlaylist", "true"))
            {
                Settings.Instance.Set("autoLoadLastIptvPlaylist",
                    AutoLoadLastIptvPlaylist.IsChecked.ToString().ToLower());
            }

            if (ContinueLastIptvPlaylistPlayback.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("continueLastIptvPlaylistPlayback", "true"))
            {
                Settings.Instance.Set("continueLastIptvPlaylistPlayback",
                    ContinueLastIptvPlaylistPlayback.IsChecked.ToString().ToLower());
            }

            if (AutoStartLastIptvPlaylistPlayback.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("autoStartLastIptvPlaylistPlayback", "false"))
            {
                Settings.Instance.Set("autoStartLastIptvPlaylistPlayback",
                    AutoStartLastIptvPlaylistPlayback.IsChecked.ToString().ToLower());
            }

            if (AutoStartEpgUpdater.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("autoStartEpgUpdater", "true"))
            {
                Settings.Instance.Set("autoStartEpgUpdater",
                    AutoStartEpgUpdater.IsChecked.ToString().ToLower());
            }

            if (IptvPlaylistGridHideSeconds.NumberValue !=
                int.Parse(Settings.Instance.Get("iptvPlaylistGridHideSeconds", "10"), CultureInfo.InvariantCulture))
            {
                Settings.Instance.Set("iptvPlaylistGridHideSeconds",
                    IptvPlaylistGridHideSeconds.NumberValue.ToString());
            }

            if (IptvChannelsIconsCacheExpireDays.NumberValue !=
                int.Parse(Settings.Instance.Get("iptvChannelsIconsCacheExpireDays", "180"), CultureInfo.InvariantCulture))
            {
                Settings.Instance.Set("iptvChannelsIconsCacheExpireDays",
                    IptvChannelsIconsCacheExpireDays.NumberValue.ToString());
            }

            if (EnableIptvChannelsLog.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("enableIptvChannelsLog", "true"))
            {
                Settings.Instance.Set("enableIptvChannelsLog",
                    EnableIptvChannelsLog.IsChecked.ToString().ToLower());
            }

            if (ShowIptvWatchedChannelsPanel.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("showIptvWatchedChannelsPanel", "true"))
            {
                Settings.Instance.Set("showIptvWatchedChannelsPanel",
                    ShowIptvWatchedChannelsPanel.IsChecked.ToString().ToLower());
            }

            if (IptvChannelsLogLength.NumberValue !=
                int.Parse(Settings.Instance.Get("iptvChannelsLogLength", "100"), CultureInfo.InvariantCulture))
            {
                Settings.Instance.Set("iptvChannelsLogLength",
                    IptvChannelsLogLength.NumberValue.ToString());
            }

            if (IptvChannelsLogIgnoredCategories.Text !=
                Settings.Instance.Get("iptvChannelsLogIgnoredCategories", ""))
            {
                Settings.Instance.Set("iptvChannelsLogIgnoredCategories",
                    IptvChannelsLogIgnoredCategories.Text);
            }

            if (UseIptvPlaylistIncludedEpgSource.IsChecked.ToString().ToLower() !=
                Settings.Instance.Get("useIptvPlaylistIncludedEpgSource", "true"))
            {
                Settings.Instance.Set("useIptvPlaylistIncludedEpgSource",
                    UseIptvPlaylistIncludedEpgSource.IsChecked.ToString().ToLower());
            }

            // Reverses the load-time conversion: surrounding whitespace is trimmed and each line
            // break becomes " || ", so "a\nb\n" is stored as "a || b".
            var epgSources = IptvEpgSources.Text.Trim().Replace("\n", " || ");

            // A change is detected by comparing Formatters.StringToHash of the new string and of
            // the stored string, rather than the strings themselves.
            if (Formatters.StringToHash(epgSources) !=
                Formatters.StringToHash(Settings.Instance.Get("iptvEpgSources", "")))
            {
                Settings.Instance.Set("iptvEpgSources", epgSources);

                // Run epg updater
                try
                {
                    // Reads the setting already saved earlier in this handler, so the checkbox
                    // value chosen in this same save decides whether the updater restarts.
                    if (Settings.Instance.Get("autoStartEpgUpdater", "true") == "true")
                    {
                        // Any earlier updater run is cancelled before its token source is replaced
                        // on the shared IptvPlaylist property.
                        if (_mainWindow.Playlist.IptvPlaylist.EpgUpdaterCancellationTokenSource != null)
                        {
                            if (_mainWindow.Playlist.IptvPlaylist.EpgUpdaterCancellationTokenSource.Token
                                .CanBeCanceled)
                            {
                                _mainWindow.Playlist.IptvPlaylist.EpgUpdaterCancellationTokenSource.Cancel();
                            }
                        }

                        // The new source is published on IptvPlaylist so that a later save or a
                        // manual start can find and cancel this run.
                        _mainWindow.Playlist.IptvPlaylist.EpgUpdaterCancellationTokenSource =
                            new CancellationTokenSource();

                        // The task is not awaited, so Save finishes and the dialog result is set
                        // while the updater starts in the background. The token makes Task.Run
                        // skip the delegate if it is cancelled before it begins, and the
                        // surrounding catch covers only this setup, not failures inside the task.
                        Task.Run(() =>
                        {
                            // The lambda reads EpgUpdaterCancellationTokenSource when it runs,
                            // after this pause, so if another save replaces the source within
                            // those five seconds, the newer source is the one passed in.
                            Thread.Sleep(5000); // Wait a little

                            _mainWindow.Playlist.IptvPlaylist.RunEpgUpdater(
                                _mainWindow.Playlist.IptvPlaylist.EpgUpdaterCancellationTokenSource);
                        }, _mainWindow.Playlist.IptvPlaylist.EpgUpdaterCancellationTokenSource.Token);
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // Set last, after every changed setting has been written and every callback has run,
            // to report a confirmed result to the window hosting this dialog.
            ParentWindow.DialogResult = true;
        }

        /// <summary>On 'AssociateTorrent' button click</summary>
        private void AssociateTorrentButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Relaunches the program's own executable with the runas verb, which under shell
            // execute asks Windows for elevation, and passes /associateTorrent to the new process.
            var process = new Process
            {
                StartInfo =
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    FileName = Assembly.GetEntryAssembly().Location,
                    Arguments = "/associateTorrent"
                }
            };

            try
            {
                // If the user declines the elevation prompt, Process.Start throws; the exception
                // is swallowed, so the dialog stays open and shows no message.
                process.Start();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>On 'AssociateMagnetLink' button click</summary>
        private void AssociateMagnetLinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Same elevated relaunch as the torrent association, with /associateMagnet as the
            // argument.
            var process = new Process
            {
                StartInfo =
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    FileName = Assembly.GetEntryAssembly().Location,
                    Arguments = "/associateMagnet"
                }
            };

            try
            {
                process.Start();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Clears the entries logged under "iptv-channel", then shows a changed button caption for
        /// ten seconds as feedback. In an async void handler an escaping exception would reach the
        /// dispatcher, so the caption steps sit inside a catch.
        /// </summary>
        private async void ClearIptvChannelsLog_OnClick(object sender, RoutedEventArgs e)
        {
            MediaLogger.Instance.Clear("iptv-channel");

            try
            {
                ClearIptvChannelsLog.Content = Lc._("Cleared");
                await Task.Delay(10000);
                ClearIptvChannelsLog.Content = Lc._("Clear log");
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Starts the EPG updater on demand, whatever the autoStartEpgUpdater setting says, after
        /// storing the edited sources in the same way Save does.
        /// </summary>
        private async void StartEpgUpdater_OnClick(object sender, RoutedEventArgs e)
        {
            var epgSources = IptvEpgSources.Text.Trim().Replace("\n", " || ");

            if (Formatters.StringToHash(epgSources) !=
                Formatters.StringToHash(Settings.Instance.Get("iptvEpgSources", "")))
            {
                Settings.Instance.Set("iptvEpgSources", epgSources);
            }

            // Only one run at a time: while EpgUpdaterIsRunning is true, the button shows a retry
            // message for ten seconds and nothing starts.
            if (_mainWindow.Playlist.IptvPlaylist.EpgUpdaterIsRunning)
            {
                try
                {
                    StartEpgUpdater.Content = Lc._("Updater already running. Retry later");
                    await Task.Delay(10000);
                    StartEpgUpdater.Content = Lc._("Start EPG updater");
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            else
            {
                try
                {
                    // Replaced without cancelling the previous source, since in this branch the
                    // updater is not reported as running.
                    _mainWindow.Playlist.IptvPlaylist.EpgUpdaterCancellationTokenSource = new CancellationTokenSource();

                    // Awaited, so the "EPG updater started" caption appears only after
                    // RunEpgUpdater has returned; the UI thread stays free in the meantime.
                    await Task.Run(() =>
                    {
                        _mainWindow.Playlist.IptvPlaylist.RunEpgUpdater(
                            _mainWindow.Playlist.IptvPlaylist.EpgUpdaterCancellationTokenSource);
                    }, _mainWindow.Playlist.IptvPlaylist.EpgUpdaterCancellationTokenSource.Token);

                    StartEpgUpdater.Content = Lc._("EPG updater started");
                    await Task.Delay(10000);
                    StartEpgUpdater.Content = Lc._("Start EPG updater");
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }
    }
}
