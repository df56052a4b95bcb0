/*
 * Builds the main menu's behaviour: focus handlers refill the media, torrent and IPTV menus with
 * recent log entries and refresh the option submenus, while click handlers reopen logged sources,
 * switch tracks, aspect ratio, deinterlacing and language, or forward to MainWindow. Focus
 * handlers are attached in the constructor, but click handlers only once the control has loaded.
 * Track, aspect-ratio and deinterlace handlers share MainWindow's menu item lists and the Defaults
 * lists, and keep the IsChecked flags in them consistent so that one item per list is marked.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AutoUpdaterDotNET;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Win.Controls.Dialogs;
using Vlc.DotNet.Core;

namespace MediaPlayer.Win.Controls
{
    /// <summary>
    /// Interaction logic for MainMenu.xaml
    /// </summary>
    public partial class MainMenu
    {
        /// <summary>
        /// Read once at construction, so Application.Current.MainWindow must already be a
        /// MainWindow when this menu is created; otherwise the cast throws.
        /// </summary>
        private readonly MainWindow _mainWindow = (MainWindow) Application.Current.MainWindow;
        /// <summary>
        /// Names of the top-level menus that get log entries appended; MediaMenu_GotFocus ignores
        /// focus from any other element.
        /// </summary>
        private readonly string[] _menuWithLogs = {"MediaMenu", "TorrentMenu", "IptvMenu"};

        public MainMenu()
        {
            InitializeComponent();
            Loaded += MainMenu_Loaded;

            MediaMenu.GotFocus += MediaMenu_GotFocus;
            TorrentMenu.GotFocus += MediaMenu_GotFocus;
            IptvMenu.GotFocus += MediaMenu_GotFocus;
            ChangeLanguage.GotFocus += ChangeLanguage_GotFocus;
            OptionsMenu.GotFocus += OptionsMenu_GotFocus;
        }

        private void MainMenu_Loaded(object sender, RoutedEventArgs e)
        {
            ChangeLanguage.Click += ChangeLanguage_OnClick;
            AudioTracks.Click += AudioTracks_OnClick;
            VideoTracks.Click += VideoTracks_OnClick;
            Subtitles.Click += Subtitles_OnClick;
            UseGpuAcceleration.Click += _mainWindow.UseGpuAcceleration_OnClick;
            AspectRatios.Click += AspectRatios_OnClick;
            VideoAdjustments.Click += _mainWindow.VideoAdjustments_OnClick;
            Deinterlace.Click += Deinterlace_OnClick;
            LockPlaylist.Click += (o, args) => _mainWindow.TogglePlaylistLock();
            SettingsMenu.Click += _mainWindow.PlayerSettings_OnClick;
            // The flag on MainWindow is set before the update check is started.
            CheckForUpdates.Click += (o, args) => 
            {
                _mainWindow.CheckForUpdatesPressed = true;
                AutoUpdater.Start("https://mediaplayer.vendor.example/download/" + $"{Defaults.GetOs()}/versionmediaplayer.xml");
            };
            // The culture name is lowercased into the address path, so "en-US" becomes "en-us".
            Website.Click += (o, args) => Process.Start("https://www.vendor.example/" + $"{_mainWindow.CultureInfo.Name.ToLower()}/mediaplayer");
            HotKeys.Click += (o, args) => _mainWindow.ShowDialog(new HotKeys(), Lc._("Hot Keys"));
            About.Click += (o, args) => _mainWindow.ShowDialog(new About(), Lc._("About"));
        }

        /// <summary>
        /// GotFocus bubbles up from child items too, so checking OriginalSource against the listed
        /// names makes the refill run only when the top-level menu itself takes focus.
        /// </summary>
        private void MediaMenu_GotFocus(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is MenuItem menuParent) 
                || !_menuWithLogs.Contains(menuParent.Name)) return;
            
            // Each menu maps to a filter string passed to MediaLogger.Get; IPTV combines the file
            // and URL kinds rather than using a prefix pattern.
            string where;
            switch (menuParent.Name)
            {
                case "MediaMenu":
                    where = "media-%";
                    break;
                case "TorrentMenu":
                    where = "torrent-%";
                    break;
                case "IptvMenu":
                    where = "iptv-file || iptv-url";
                    break;
                default:
                    where = "%";
                    break;
            }

            // ToArray takes a snapshot because removing from Items while enumerating it would
            // throw; this clears entries added by the previous focus so they do not pile up.
            foreach (var item in menuParent.Items.OfType<MenuItem>().ToArray())
            {
                if (item.Name == "LogEntry")
                    menuParent.Items.Remove(item);
            }

            var logs = MediaLogger.Instance.Get(where, true, 10);
            
            foreach (var log in logs)
            {
                // Each log row holds the kind in index 0 and the path or address in index 1, which
                // become the item's Tag and Uid for LogEntry_OnClick.
                var uid = log[1];

                // Uids under 80 characters are shown whole; longer ones keep the first 38 and last
                // 38 characters around " ... ", so a 100-character path shows characters 0 to 37,
                // the dots, then 62 to 99.
                var logEntry = new MenuItem
                {
                    Uid = uid,
                    Header = uid.Length < 80 ? uid : uid.Substring(0, 38) + " ... " + uid.Substring(uid.Length - 38, 38),
                    Name = "LogEntry",
                    Tag = log[0]
                };
                logEntry.Click += LogEntry_OnClick;

                menuParent.Items.Add(logEntry);
            }
        }

        /// <summary>
        /// Ticks only the language item whose Tag equals the current culture name, unticking the
        /// rest, each time the submenu gains focus.
        /// </summary>
        private void ChangeLanguage_GotFocus(object sender, RoutedEventArgs e)
        {
            foreach (var item in ChangeLanguage.Items.OfType<MenuItem>().ToArray())
            {
                item.IsChecked = _mainWindow.CultureInfo.Name == item.Tag.ToString();
            }
        }

        /// <summary>
        /// ToList assigns a new list object on each focus, so every opening reflects the current
        /// contents of these lists.
        /// </summary>
        private void OptionsMenu_GotFocus(object sender, RoutedEventArgs e)
        {
            AudioTracks.ItemsSource = _mainWindow.AudioTracksList.ToList();
            VideoTracks.ItemsSource = _mainWindow.VideoTracksList.ToList();
            Subtitles.ItemsSource = _mainWindow.SubtitlesList.ToList();
            AspectRatios.ItemsSource = Defaults.AspectRatiosList.ToList();
            Deinterlace.ItemsSource = Defaults.Deinterlace.ToList();
        }

        /// <summary>
        /// The locale is saved and the app restarted only when the chosen culture differs from the
        /// current one; choosing the active language does nothing.
        /// </summary>
        private void ChangeLanguage_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is MenuItem menu))
                return;

            if (string.IsNullOrWhiteSpace(menu?.Tag.ToString()))
                return;

            if (_mainWindow.CultureInfo.Name != menu.Tag.ToString())
            {
                Settings.Instance.Set("currentLocale", menu.Tag.ToString());
                _mainWindow.Restart();
            }
        }

        /// <summary>
        /// Dispatches on the kind stored in Tag; media and torrent opens pass false and IPTV opens
        /// pass true as the second argument, and an unknown kind does nothing. Being async void, an
        /// exception from an awaited open is not returned to the caller.
        /// </summary>
        private async void LogEntry_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is MenuItem item))
                return;

            if (item.Tag.ToString() == "media-file")
                _mainWindow.Playlist.MediaPlaylist.OpenFiles(new []{item.Uid}, false);

            else if (item.Tag.ToString() == "media-url")
                _mainWindow.Playlist.MediaPlaylist.OpenUrl(item.Uid, false);

            else if (item.Tag.ToString() == "torrent-file")
                await _mainWindow.Playlist.TorrentPlaylist.OpenFilesAsync(new []{item.Uid}, false);

            else if (item.Tag.ToString() == "torrent-url")
                await _mainWindow.Playlist.TorrentPlaylist.OpenUrlAsync(item.Uid, false);

            else if (item.Tag.ToString() == "torrent-magnetlink")
                await _mainWindow.Playlist.TorrentPlaylist.OpenMagnetLinkAsync(item.Uid, false);

            else if (item.Tag.ToString() == "iptv-file")
                await _mainWindow.Playlist.IptvPlaylist.OpenFileAsync(item.Uid, true);

            else if (item.Tag.ToString() == "iptv-url")
                await _mainWindow.Playlist.IptvPlaylist.OpenUrlAsync(item.Uid, true);
        }

        /// <summary>
        /// When no VLC control or player exists the click is undone by unticking the item.
        /// Otherwise the selection is queued on the UI dispatcher: the track whose ID text equals
        /// the item's Uid becomes current in both the player and PlayerControl.
        /// </summary>
        public void AudioTracks_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is MenuItem senderMenuItem))
                return;

            if (_mainWindow.PlayerControl.VlcControl == null || _mainWindow.MediaPlayer == null)
            {
                senderMenuItem.IsChecked = false;
                return;
            }

            _mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (TrackDescription track in _mainWindow.MediaPlayer.Audio.Tracks.All)
                {
                    if (track.ID.ToString().Equals(senderMenuItem.Uid))
                    {
                        _mainWindow.MediaPlayer.Audio.Tracks.Current = track;
                        _mainWindow.PlayerControl.CurrentAudioTrack = track;
                        senderMenuItem.IsChecked = true;
                    }
                }

                // ItemsSource holds the same MenuItem objects as AudioTracksList, so unticking
                // here clears the other entries shown in the submenu.
                foreach (var item in _mainWindow.AudioTracksList)
                {
                    if (item.Uid != senderMenuItem.Uid)
                    {
                        item.IsChecked = false;
                    }
                }
            }));
        }

        /// <summary>
        /// Same flow as AudioTracks_OnClick, but only the player's current video track is set;
        /// PlayerControl is not updated.
        /// </summary>
        public void VideoTracks_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is MenuItem senderMenuItem))
                return;

            if (_mainWindow.PlayerControl.VlcControl == null || _mainWindow.MediaPlayer == null)
            {
                senderMenuItem.IsChecked = false;
                return;
            }

            _mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (TrackDescription track in _mainWindow.MediaPlayer.Video.Tracks.All)
                {
                    if (track.ID.ToString().Equals(senderMenuItem.Uid))
                    {
                        _mainWindow.MediaPlayer.Video.Tracks.Current = track;
                        senderMenuItem.IsChecked = true;
                    }
                }

                foreach (var item in _mainWindow.VideoTracksList)
                {
                    if (item.Uid != senderMenuItem.Uid)
                    {
                        item.IsChecked = false;
                    }
                }
            }));
        }

        /// <summary>
        /// Same flow as AudioTracks_OnClick, using the player's subtitle list and recording the
        /// choice in PlayerControl.CurrentSubtitles.
        /// </summary>
        public void Subtitles_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is MenuItem senderMenuItem))
                return;

            if (_mainWindow.PlayerControl.VlcControl == null || _mainWindow.MediaPlayer == null)
            {
                senderMenuItem.IsChecked = false;
                return;
            }

            _mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (TrackDescription track in _mainWindow.MediaPlayer.SubTitles.All)
                {
                    if (track.ID.ToString().Equals(senderMenuItem.Uid))
                    {
                        _mainWindow.MediaPlayer.SubTitles.Current = track;
                        _mainWindow.PlayerControl.CurrentSubtitles = track;
                        senderMenuItem.IsChecked = true;
                    }
                }

                foreach (var item in _mainWindow.SubtitlesList)
                {
                    if (item.Uid != senderMenuItem.Uid)
                    {
                        item.IsChecked = false;
                    }
                }
            }));
        }

        /// <summary>
        /// The Uid is persisted as the aspect-ratio setting and applied through PlayerControl
        /// before the check marks are updated, so only the matching item in
        /// Defaults.AspectRatiosList stays ticked.
        /// </summary>
        public void AspectRatios_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is MenuItem menu))
                return;

            Settings.Instance.Set("videoAspectRatio", menu.Uid);
            _mainWindow.PlayerControl.VideoAspectRatio = menu.Uid;
            _mainWindow.PlayerControl.ChangeVideoAspectRatio();

            foreach (var item in Defaults.AspectRatiosList)
            {
                item.IsChecked = item.Uid == menu.Uid;
            }
        }

        /// <summary>
        /// The setting is saved even without a player, so it still applies later; the running
        /// player is only changed when both VLC control and player exist.
        /// </summary>
        public void Deinterlace_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is MenuItem menu))
                return;

            Settings.Instance.Set("deinterlace", menu.Uid);

            if (_mainWindow.PlayerControl.VlcControl != null && _mainWindow.MediaPlayer != null)
                _mainWindow.MediaPlayer.Video.Deinterlace = menu.Uid;

            foreach (var item in Defaults.Deinterlace)
            {
                item.IsChecked = item.Uid == menu.Uid;
            }
        }
    }
}
