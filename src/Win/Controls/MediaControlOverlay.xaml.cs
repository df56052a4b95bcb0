/*
 * Drives an on-screen overlay above the player that shows the current item's playback state,
 * torrent statistics, an IPTV programme guide block and a clock. On Loaded it subscribes to the
 * player's current-item changes and, from then on, follows PropertyChanged on whichever item is
 * current, pushing new values into text blocks through the dispatcher. Mouse movement reveals the
 * blocks and stamps StateBlockShowTime; the shared Timer tick compares that stamp with a timeout
 * and hides them, then resets the stamp to DateTime.MinValue so the hide happens once per reveal.
 * ShowEpgBlock fills the guide from the item's programme data, and the playlist tab selection
 * decides whether the guide appears at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Shared.Components.Services;
using MediaPlayer.Shared.Models;

namespace MediaPlayer.Win.Controls
{
    public partial class MediaControlOverlay : UserControl
    {
        /// <summary>
        /// The cast runs while the control is being constructed, so Application.Current.MainWindow
        /// must already be a MainWindow; a different window type makes the cast throw, and a null
        /// window fails at the MouseMove subscription in the constructor.
        /// </summary>
        private readonly MainWindow _mainWindow = (MainWindow) Application.Current.MainWindow;
        /// <summary>
        /// The item whose PropertyChanged, and for torrents TorrentStat.PropertyChanged, this
        /// control is subscribed to; it is replaced only in PlayerControl_CurrentPlayItemChanged,
        /// which unsubscribes the old one first.
        /// </summary>
        private PlaylistItem _currentPlayItem;

        /// <summary>
        /// Indexed directly by state in the handlers below, so a state not listed here makes the
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public Dictionary<PlaylistItem.States, string> PlaylistItemStates = new Dictionary<PlaylistItem.States, string>
        {
            {PlaylistItem.States.Buffering, Lc._("Buffering")},
            {PlaylistItem.States.Playing, Lc._("Playing")},
            {PlaylistItem.States.Paused, Lc._("Paused")},
            {PlaylistItem.States.Stopped, Lc._("Stopped")},
            {PlaylistItem.States.Ended, Lc._("Ended")},
            {PlaylistItem.States.Error, Lc._("Error")}
        };

        /// <summary>
        /// Last handled mouse position in main-window coordinates, starting at (0,0); MouseMove
        /// events that report the same point are ignored.
        /// </summary>
        private Point _lastMouseLocation;

        /// <summary>
        /// Indexed directly by TorrentStat.State, so any torrent state missing here throws when it
        /// is displayed.
        /// </summary>
        public Dictionary<TorrentService.TorrentStates, string> TorrentStates =
            new Dictionary<TorrentService.TorrentStates, string>
            {
                {TorrentService.TorrentStates.Initializing, Lc._("Initializing")},
                {TorrentService.TorrentStates.Checking, Lc._("Checking")},
                {TorrentService.TorrentStates.Downloading, Lc._("Downloading")},
                {TorrentService.TorrentStates.Completed, Lc._("Completed")},
                {TorrentService.TorrentStates.Seeding, Lc._("Seeding")},
                {TorrentService.TorrentStates.Stopped, Lc._("Stopped")}
            };

        /// <summary>
        /// Moment the blocks were last revealed; Timer_Tick hides them once this is older than the
        /// timeout, and DateTime.MinValue means no hide is pending.
        /// </summary>
        public DateTime StateBlockShowTime;

        public MediaControlOverlay()
        {
            InitializeComponent();

            Loaded += MediaControlOverlay_Loaded;
            MouseMove += MediaControlOverlay_MouseMove;
            // Listening on the main window as well reveals the controls when the pointer moves
            // anywhere in the window; when both events fire for one move, the position check drops
            // the second because both use main-window coordinates.
            _mainWindow.MouseMove += MediaControlOverlay_MouseMove;
            OverlayContextMenu.GotFocus += OverlayContextMenu_GotFocus;

            // The tick drives both the auto-hide and the clock text.
            Timer.Instance.Tick += Timer_Tick;

            // Places the clock once at construction; the method is public so it can be applied
            // again after the setting changes.
            UpdateCurrentTimeBlock();
        }

        private void MediaControlOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            _mainWindow.PlayerControl.CurrentPlayItemChanged += PlayerControl_CurrentPlayItemChanged;

            // Context menu items reuse the main menu's and main window's click handlers, so both
            // menus act the same way.
            AudioTracks.Click += _mainWindow.MainMenu.AudioTracks_OnClick;
            VideoTracks.Click += _mainWindow.MainMenu.VideoTracks_OnClick;
            Subtitles.Click += _mainWindow.MainMenu.Subtitles_OnClick;
            UseGpuAcceleration.Click += _mainWindow.UseGpuAcceleration_OnClick;
            AspectRatios.Click += _mainWindow.MainMenu.AspectRatios_OnClick;
            VideoAdjustments.Click += _mainWindow.VideoAdjustments_OnClick;
            Deinterlace.Click += _mainWindow.MainMenu.Deinterlace_OnClick;
            LockPlaylist.Click += (o, args) => _mainWindow.TogglePlaylistLock();
            SettingsMenu.Click += _mainWindow.PlayerSettings_OnClick;
            SizeChanged += (s, args) => { EpgBlockChangeSize(); };

            // Keeps the background's visibility in step with the guide block and sizes it when it
            // appears, because EpgBlockChangeSize does nothing while the block is hidden.
            EpgBlock.IsVisibleChanged += (s, args) =>
            {
                EpgBlockBackground.Visibility = EpgBlock.Visibility;
                EpgBlockChangeSize();
            };

            _mainWindow.Playlist.TabControl.SelectionChanged += PlaylistTabControl_SelectionChanged;
        }

        private void PlaylistTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Handle tab changing only
            if (!(e.Source is TabControl)) return;

            //Get the current tab
            if (!(e.AddedItems[0] is TabItem tabItem)) return;

            // Only the Iptv tab shows the guide; for it, ShowEpgBlock still hides the block when
            // the current item is not from an IPTV playlist.
            if (tabItem.Name != "Iptv")
            {
                EpgBlock.Visibility = Visibility.Hidden;
            }
            else if (tabItem.Name == "Iptv")
            {
                ShowEpgBlock(_mainWindow.PlayerControl.CurrentPlayItem);
            }
        }

        public void MediaControlOverlay_MouseMove(object sender, MouseEventArgs e)
        {
            // An unchanged position means no real movement, so nothing is revealed and the timeout
            // is not restarted.
            if (e.GetPosition(_mainWindow).Equals(_lastMouseLocation)) return;


            _mainWindow.ShowControls();
            if (_currentPlayItem != null)
            {
                // The torrent statistics are shown together with the state block, and only for
                // torrent items.
                if (!StateBlock.IsVisible)
                {
                    StateBlock.Visibility = Visibility.Visible;
                    if (_currentPlayItem.Type == PlaylistItem.Types.Torrent)
                        TorrentStatBlock.Visibility = Visibility.Visible;
                }
            }

            // The IPTV panels appear only while the Iptv tab is selected, and each one also needs
            // its settings strings to equal "true" exactly.
            if (_mainWindow.Playlist.Iptv.IsSelected)
            {
                if (!EpgBlock.IsVisible)
                {
                    ShowEpgBlock(_currentPlayItem);
                }
                if (_mainWindow.PlayerControl.IptvPlaylistGrid.IsVisible == false &&
                    Settings.Instance.Get("showIptvPlaylistGrid", "false") == "true")
                {
                    _mainWindow.PlayerControl.IptvPlaylistGrid.Visibility = Visibility.Visible;
                }
                if (_mainWindow.PlayerControl.MediaControlOverlay.WatchedChannels.IsVisible == false &&
                    Settings.Instance.Get("enableIptvChannelsLog", "true") == "true" &&
                    Settings.Instance.Get("showIptvWatchedChannelsPanel", "true") == "true")
                {
                    _mainWindow.PlayerControl.MediaControlOverlay.WatchedChannels.Visibility = Visibility.Visible;
                }
            }

            // Restamping after every real move keeps everything visible for another full timeout.
            StateBlockShowTime = DateTime.Now;
            _lastMouseLocation = e.GetPosition(_mainWindow);
        }

        private void OverlayContextMenu_GotFocus(object sender, RoutedEventArgs e)
        {
            // The lists are copied each time the context menu gets focus, so each menu shows the
            // tracks and options as they are at that moment.
            AudioTracks.ItemsSource = _mainWindow.AudioTracksList.ToList();
            VideoTracks.ItemsSource = _mainWindow.VideoTracksList.ToList();
            Subtitles.ItemsSource = _mainWindow.SubtitlesList.ToList();
            AspectRatios.ItemsSource = Defaults.AspectRatiosList.ToList();
            Deinterlace.ItemsSource = Defaults.Deinterlace.ToList();
        }

        private void Timer_Tick(object sender, Timer.TickEventArgs e)
        {
            // While any IPTV panel is visible the timeout comes from the setting, parsed with the
            // invariant culture so "7.5" means seven and a half seconds and a non-numeric value
            // throws FormatException; otherwise it is 2 seconds.
            var showTime = WatchedChannels.IsVisible || EpgBlock.IsVisible ||
                           _mainWindow.PlayerControl.IptvPlaylistGrid.IsVisible
                ? double.Parse(Settings.Instance.Get("iptvPlaylistGridHideSeconds", "10"),
                    CultureInfo.InvariantCulture)
                : 2;
            // Example: revealed at 12:00:00 with a 2 second timeout, the first tick later than
            // 12:00:02 hides the blocks and clears the stamp.
            if (StateBlockShowTime > DateTime.MinValue && StateBlockShowTime.AddSeconds(showTime) < e.Time)
            {
                if (StateBlock.IsVisible)
                {
                    // The state block is hidden only while playing; in any other state it stays
                    // up, and with the stamp cleared below it is reconsidered only after a mouse
                    // move, a state change or ShowEpgBlock sets the stamp again.
                    if (_currentPlayItem?.State == PlaylistItem.States.Playing)
                    {
                        StateBlock.Visibility = Visibility.Hidden;
                        TorrentStatBlock.Visibility = Visibility.Hidden;
                    }
                }

                if (EpgBlock.IsVisible)
                {
                    EpgBlock.Visibility = Visibility.Hidden;
                }

                if (WatchedChannels.IsVisible)
                {
                    WatchedChannels.Visibility = Visibility.Hidden;
                }

                if (_mainWindow.PlayerControl.IptvPlaylistGrid.IsVisible)
                {
                    _mainWindow.PlayerControl.IptvPlaylistGrid.Visibility = Visibility.Hidden;
                }

                StateBlockShowTime = DateTime.MinValue;
            }

            // The clock is refreshed on every tick, whether or not the hide ran.
            CurrentTime.Text = DateTime.Now.ToShortTimeString();
        }

        private void PlayerControl_CurrentPlayItemChanged(object sender, CurrentPlayItemChangedEventArgs e)
        {
            if (_currentPlayItem != null)
            {
                // Unsubscribing before the swap stops the old item's changes from reaching this
                // overlay.
                _currentPlayItem.PropertyChanged -= CurrentPlayItem_PropertyChanged;

                if (_currentPlayItem.Type == PlaylistItem.Types.Torrent)
                    _currentPlayItem.TorrentStat.PropertyChanged -= TorrentStat_PropertyChanged;
            }

            // Hiding everything first means a null item leaves the overlay blank.
            StateBlock.Visibility = Visibility.Hidden;
            TorrentStatBlock.Visibility = Visibility.Hidden;
            EpgBlock.Visibility = Visibility.Hidden;

            // Set before the check below, so that with no item the old one is not kept.
            _currentPlayItem = e.PlaylistItem;

            if (e.PlaylistItem == null) return;

            _currentPlayItem.PropertyChanged += CurrentPlayItem_PropertyChanged;

            if (_currentPlayItem.Type == PlaylistItem.Types.Torrent)
            {
                _currentPlayItem.TorrentStat.PropertyChanged += TorrentStat_PropertyChanged;
                // Torrent fields start at zero so the previous item's numbers do not linger until
                // the first TorrentStat change arrives.
                TorrentDownloadRate.Text = Formatters.LongToReadableFileSize(0);
                TorrentUploadRate.Text = Formatters.LongToReadableFileSize(0);
                TorrentState.Text = TorrentStates[_currentPlayItem.TorrentStat.State];
                TorrentProgress.Text = "0";
                TorrentPeers.Text = "0";
                TorrentSeeds.Text = "0";
            }

            // IPTV channels are prefixed with their index, so index 5 named News shows "5. News";
            // the exact type check sends subclasses of IptvPlaylist to the plain-name branch.
            CurrentPlayItemName.Text = _currentPlayItem.Playlist.GetType() == typeof(IptvPlaylist)
                ? _currentPlayItem.Index + ". " + _currentPlayItem.Name
                : _currentPlayItem.Name;

            State.Text = PlaylistItemStates[_currentPlayItem.State];
            if (_currentPlayItem.State == PlaylistItem.States.Buffering)
            {
                // A negative BufferPercent adds nothing; 42 gives the buffering text followed by
                // ": 42%".
                State.Text += _currentPlayItem.BufferPercent >= 0 ? ": " + _currentPlayItem.BufferPercent + "%" : "";
            }

            StateBlock.Visibility = Visibility.Visible;

            if(_currentPlayItem.Type == PlaylistItem.Types.Torrent)
                TorrentStatBlock.Visibility = Visibility.Visible;

            // Shows or hides the guide depending on the playlist type, and when shown it also
            // restamps StateBlockShowTime.
            ShowEpgBlock(_currentPlayItem);

            StateBlockShowTime = DateTime.Now;
        }

        private void CurrentPlayItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // BeginInvoke queues the update on this control's dispatcher, so the text changes on
            // the UI thread whichever thread raised the event; the queued code reads
            // _currentPlayItem when it runs, not the sender.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.PropertyName == "State" || e.PropertyName == "BufferPercent")
                {
                    State.Text = PlaylistItemStates[_currentPlayItem.State];
                    if (_currentPlayItem.State == PlaylistItem.States.Buffering)
                    {
                        State.Text +=
                            _currentPlayItem.BufferPercent >= 0 ? ": " + _currentPlayItem.BufferPercent + "%" : "";
                    }
                }

                // Only a State change reveals the block and restarts the timeout; a BufferPercent
                // change updates the text alone.
                if (e.PropertyName == "State")
                {
                    StateBlock.Visibility = Visibility.Visible;
                    if (_currentPlayItem.Type == PlaylistItem.Types.Torrent)
                        TorrentStatBlock.Visibility = Visibility.Visible;
                    StateBlockShowTime = DateTime.Now;
                }
            }));
        }

        private void TorrentStat_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The same dispatcher pattern as above, one branch per TorrentStat property, and other
            // property names are ignored.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.PropertyName == "Progress")
                {
                    // Scaled by 100 and truncated by the short cast, so 0.457 shows as 45.
                    TorrentProgress.Text = ((short)(_currentPlayItem.TorrentStat.Progress * 100f)).ToString();
                }
                else if (e.PropertyName == "DownloadRate")
                {
                    TorrentDownloadRate.Text = Formatters.LongToReadableFileSize(_currentPlayItem.TorrentStat.DownloadRate);
                }
                else if (e.PropertyName == "UploadRate")
                {
                    TorrentUploadRate.Text = Formatters.LongToReadableFileSize(_currentPlayItem.TorrentStat.UploadRate);
                }
                else if (e.PropertyName == "State")
                {
                    TorrentState.Text = TorrentStates[_currentPlayItem.TorrentStat.State];
                }
                else if (e.PropertyName == "Peers")
                {
                    TorrentPeers.Text = _currentPlayItem.TorrentStat.Peers.ToString();
                }
                else if (e.PropertyName == "Seeds")
                {
                    TorrentSeeds.Text = _currentPlayItem.TorrentStat.Seeds.ToString();
                }
            }));
        }

        public void ShowEpgBlock(PlaylistItem playlistItem, int itemsCount = 2)
        {
            // A null item or one whose playlist is not exactly IptvPlaylist hides the guide and
            // leaves the stamp untouched.
            if (playlistItem == null || playlistItem.Playlist.GetType() != typeof(IptvPlaylist))
            {
                if (EpgBlock.IsVisible)
                {
                    EpgBlock.Visibility = Visibility.Hidden;
                }

                return;
            }

            EpgChannelLogo.Source = playlistItem.LogoImage;
            EpgChannelName.Text = playlistItem.Index + ". " + playlistItem.Name;
            EpgBlockTime.Text = DateTime.Now.ToShortTimeString();

            // The progress bar is reset to empty (0 star before, 1 star after, fully rounded
            // remainder) so a channel with no matching programme shows an empty bar.
            EpgChannelProgrammes.Children.Clear();
            EpgBlockBackgroundFromStart.Width = new GridLength(0, GridUnitType.Star);
            EpgBlockBackgroundTillEnd.Width = new GridLength(1, GridUnitType.Star);
            EpgBlockBackgroundTillEndBorder.CornerRadius = new CornerRadius(5);

            // With no programme data the header alone is shown.
            if (playlistItem.IptvChannelProgrammes == null)
            {
                EpgBlock.Visibility = Visibility.Visible;
                StateBlockShowTime = DateTime.Now;
                return;
            }

            // Carries the last found programme into the next iteration, which starts its query
            // from that programme's stop time.
            IptvChannelProgramme program = null;

            for (int i = 0; i < itemsCount; i++)
            {
                long queryTime;
                FontWeight fontWeight;

                if (i == 0)
                {
                    var dateTime = DateTime.Now;
                    // The time is turned into a number whose digits are year, month, day, hour,
                    // minute and second in that order, so numeric order matches time order for the
                    // Query call.
                    queryTime = long.Parse(dateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture);
                    fontWeight = FontWeights.Bold;
                }
                else
                {
                    // If the previous query found nothing, every later line is skipped.
                    if (program == null) continue;
                    var dateTime = program.Stop;
                    // Adding one minute moves the query past the previous programme's stop, into
                    // the one that follows.
                    dateTime = dateTime.Add(new TimeSpan(0, 1, 0));
                    queryTime = long.Parse(dateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture);
                    fontWeight = FontWeights.Normal;
                }

                var queryResult = playlistItem.IptvChannelProgrammes.Query(queryTime);
                foreach (var result in queryResult)
                {
                    program = result.IptvChannelProgramme;
                    // Only the first title of a programme becomes a line, because of the break
                    // after it is added.
                    foreach (var title in program.Titles)
                    {
                        var text = program.Start.ToShortTimeString() + " - " + program.Stop.ToShortTimeString();

                        var textBlock = new TextBlock
                        {
                            FontSize = 16,
                            FontWeight = fontWeight,
                            Foreground = Brushes.Black,
                            Text = text + " " + title.Value
                        };

                        EpgChannelProgrammes.Children.Add(textBlock);
                        break;
                    }

                    // Later lines take only the first query result; the first line goes on to set
                    // the progress bar from its first result and then also stops.
                    if (i != 0) break;

                    var durationTicks = program.Stop.Ticks - program.Start.Ticks;
                    var passedTimeTicks = DateTime.Now.Ticks - program.Start.Ticks;
                    // Example: start 20:00, stop 21:00, now 20:15 gives 900 of 3600 seconds, so
                    // 0.25, and the columns become 0.25 star and 0.75 star.
                    var fraction = Math.Round((double) passedTimeTicks / durationTicks, 2);

                    EpgBlockBackgroundFromStart.Width = new GridLength(fraction, GridUnitType.Star);
                    EpgBlockBackgroundTillEnd.Width = new GridLength((1 - fraction), GridUnitType.Star);
                    // Each part gets rounded corners on all sides when it fills the whole bar, and
                    // only on its outer side otherwise.
                    var fromStartCornerRadius = fraction >= 1 ? new CornerRadius(5) : new CornerRadius(5, 0, 0, 5);
                    EpgBlockBackgroundFromStartBorder.CornerRadius = fromStartCornerRadius;
                    var tillEndCornerRadius = fraction <= 0 ? new CornerRadius(5) : new CornerRadius(0, 5, 5, 0);
                    EpgBlockBackgroundTillEndBorder.CornerRadius = tillEndCornerRadius;
                    break;
                }
            }

            // The guide is shown and the timeout restarted even when no programme line was added.
            EpgBlock.Visibility = Visibility.Visible;
            StateBlockShowTime = DateTime.Now;
        }

        private void EpgBlockChangeSize()
        {
            if (!EpgBlock.IsVisible) return;

            // The guide spans the overlay width minus 400, so a 1000 wide overlay gives 600; at
            // 400 or less the width is 0, since WPF rejects a negative Width.
            if (ActualWidth > 400)
            {
                EpgBlockBackground.Width = ActualWidth - 400;
                EpgBlock.Width = ActualWidth - 400;
            }
            else
            {
                EpgBlockBackground.Width = 0;
                EpgBlock.Width = 0;
            }
        }

        public void UpdateCurrentTimeBlock()
        {
            // All four Canvas offsets are reset to NaN first so the previous corner's values
            // cannot combine with the new ones.
            CurrentTimeBlock.SetValue(Canvas.TopProperty, double.NaN);
            CurrentTimeBlock.SetValue(Canvas.BottomProperty, double.NaN);
            CurrentTimeBlock.SetValue(Canvas.LeftProperty, double.NaN);
            CurrentTimeBlock.SetValue(Canvas.RightProperty, double.NaN);

            var showCurrentTime = Settings.Instance.Get("showCurrentTime", "no");
            // A value other than the five listed leaves the visibility unchanged and every offset
            // NaN.
            switch (showCurrentTime)
            {
                case "no":
                    CurrentTimeBlock.Visibility = Visibility.Hidden;
                    break;
                case "topLeft":
                    CurrentTimeBlock.Visibility = Visibility.Visible;
                    CurrentTimeBlock.SetValue(Canvas.TopProperty, 0.1);
                    CurrentTimeBlock.SetValue(Canvas.LeftProperty, 0.1);
                    break;
                case "topRight":
                    CurrentTimeBlock.Visibility = Visibility.Visible;
                    CurrentTimeBlock.SetValue(Canvas.TopProperty, 0.1);
                    CurrentTimeBlock.SetValue(Canvas.RightProperty, 0.1);
                    break;
                case "bottomRight":
                    CurrentTimeBlock.Visibility = Visibility.Visible;
                    CurrentTimeBlock.SetValue(Canvas.BottomProperty, 0.1);
                    CurrentTimeBlock.SetValue(Canvas.RightProperty, 0.1);
                    break;
                case "bottomLeft":
                    CurrentTimeBlock.Visibility = Visibility.Visible;
                    CurrentTimeBlock.SetValue(Canvas.BottomProperty, 0.1);
                    CurrentTimeBlock.SetValue(Canvas.LeftProperty, 0.1);
                    break;
            }
        }
    }
}
