// ReSharper disable LocalizableElement

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Shared.Components.Services;
using MediaPlayer.Shared.Models;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Interops.Signatures;
using Vlc.DotNet.Wpf;
using Timer = MediaPlayer.Shared.Components.Timer;

namespace MediaPlayer.Win.Controls
{
    public partial class PlayerControl
    {
        /// <summary>
        /// Raised by OnPlayerStarted once StartPlayer has created and wired the VLC player; the
        /// constructor subscribes PlayerControl_PlayerStarted to it so the saved video adjustments
        /// are applied to each new player.
        /// </summary>
        public event EventHandler<PlayerStartedEventArgs> PlayerStarted;
        public event EventHandler<PlayerStoppedEventArgs> PlayerStopped;
        /// <summary>
        /// Raised through OnCurrentPlayItemChanged; the constructor's handler clears the torrent
        /// pause flag, the user pause flag and the restart count, so each new item starts with none
        /// of the previous item's state.
        /// </summary>
        public event EventHandler<CurrentPlayItemChangedEventArgs> CurrentPlayItemChanged;
        /// <summary>
        /// Carries a level from 0 to 100, or -1, which PlayerControl_VolumeChanged treats as a mute
        /// request.
        /// </summary>
        public event EventHandler<VolumeChangedEventArgs> VolumeChanged;

        /// <summary>
        /// Passed to PlaylistItem.PlayNext when an item ends, together with Shuffle.
        /// </summary>
        public enum LoopTypes
        {
            None,
            Single,
            All
        }

        /// <summary>
        /// Read by ChangeVideoAspectRatio: empty gives uniform stretch, "fill" and "fill_width"
        /// select their own layouts, and any other text is parsed as a "W:H" ratio.
        /// </summary>
        public string VideoAspectRatio { get; set; } = Settings.Instance.Get("videoAspectRatio", "");
        /// <summary>
        /// Loaded once from the "volume" setting, default 100; Convert.ToInt32 throws if the stored
        /// text is not an integer. Timer_Tick writes it back only when the volume popup hides.
        /// </summary>
        public int Volume { get; private set; } = Convert.ToInt32(Settings.Instance.Get("volume", "100"));
        /// <summary>
        /// Makes PlayerControl_VolumeChanged ignore the first VolumeChanged event after
        /// construction.
        /// </summary>
        private bool _volumeChangedFirstRun = true;
        /// <summary>
        /// Cast when the control is constructed, so it throws if the application's main window is
        /// of another type.
        /// </summary>
        private readonly MainWindow _mainWindow = (MainWindow) Application.Current.MainWindow;

        public PlayerControl()
        {
            InitializeComponent();

            // Attached once per control, so repeated StartPlayer calls do not add these handlers
            // again.
            PlayerStarted += PlayerControl_PlayerStarted;
            VolumeChanged += PlayerControl_VolumeChanged;
            CurrentPlayItemChanged += (sender, args) =>
            {
                _pausedByTorrentStreamService = false;
                CurrentPlayItemIsPaused = false;
                _currentPlayItemRetriesCount = 0;
            };

            // The overlay, IPTV playlist grid and channel EPG share the same click and wheel
            // handlers, so clicks and scrolling act the same over each of them.
            MediaControlOverlay.MouseDown += MediaControlOverlay_MouseDown;
            MediaControlOverlay.MouseWheel += MediaControlOverlay_MouseWheel;
            // The fill_width and ratio layouts size the image from the overlay's actual size, so
            // they are recomputed on every resize.
            MediaControlOverlay.SizeChanged += (sender, args) => ChangeVideoAspectRatio();

            IptvPlaylistGrid.MouseDown += MediaControlOverlay_MouseDown;
            IptvPlaylistGrid.MouseWheel += MediaControlOverlay_MouseWheel;

            IptvChannelEpg.MouseDown += MediaControlOverlay_MouseDown;
            IptvChannelEpg.MouseWheel += MediaControlOverlay_MouseWheel;

            // The timer drives hiding of the volume popup; the torrent range check drives the
            // automatic pause and resume.
            TorrentStreamService.Instance.CheckRangeResult += TorrentStreamService_CheckRangeResult;
            Timer.Instance.Tick += Timer_Tick;
        }

        /// <summary>
        /// Hides the volume popup one second after the last volume change and only then saves the
        /// volume, so a burst of wheel steps writes the setting once. A change at time T is hidden
        /// by the first tick later than T + 1 s.
        /// </summary>
        private void Timer_Tick(object sender, Timer.TickEventArgs e)
        {
            if (_volumeShowTime > DateTime.MinValue && _volumeShowTime.AddSeconds(1) < e.Time)
            {
                if (MediaControlOverlay.VolumeBlock.IsVisible)
                {
                    MediaControlOverlay.VolumeBlock.Visibility = Visibility.Hidden;

                    Settings.Instance.Set("volume", Volume.ToString());
                }

                // Resetting to MinValue disarms the check until PlayerControl_VolumeChanged sets a
                // new time.
                _volumeShowTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Replaced by each StartPlayer and set to null by StopPlayer or a failed start; most
        /// handlers return early while it is null.
        /// </summary>
        public VlcControl VlcControl;
        public VlcMediaPlayer MediaPlayer;
        public PlaylistItem PreviousPlayItem;
        public PlaylistItem CurrentPlayItem;
        public TrackDescription CurrentAudioTrack;
        public TrackDescription CurrentSubtitles;
        /// <summary>
        /// Set by a user click; MediaPlayer_Playing pauses again any playback that starts while it
        /// is true, and the torrent resume path keeps the item paused.
        /// </summary>
        public bool CurrentPlayItemIsPaused;
        /// <summary>
        /// Set on the first Playing event after a stop and reset to MinValue in
        /// MediaPlayer_Stopped.
        /// </summary>
        public DateTime LiveStreamStartTime;
        public LoopTypes Loop = LoopTypes.None;
        public bool Shuffle;

        private DateTime _volumeShowTime = DateTime.MinValue;
        private bool _singleClickStarted;
        /// <summary>
        /// True while playback is paused because the torrent service reported the needed range
        /// missing; MediaPlayer_Paused then shows Buffering rather than Paused.
        /// </summary>
        private bool _pausedByTorrentStreamService;
        /// <summary>
        /// Restarts of the current item made by MediaPlayer_EndReached, capped at five and cleared
        /// when the item changes.
        /// </summary>
        private short _currentPlayItemRetriesCount;

        /// <summary>
        /// Builds a fresh VLC control and player from the saved settings, binds its video to the
        /// image, attaches the player events and raises PlayerStarted last.
        /// </summary>
        public void StartPlayer()
        {
            try
            {
                // Disposing the previous control first lets StartPlayer be called again while a
                // player exists.
                VlcControl?.Dispose();
                VlcControl = new VlcControl();

                // Bind the VLC control to the image control
                ContentControl.SetBinding(Image.SourceProperty, new Binding("VideoSource")
                {
                    Source = VlcControl.SourceProvider
                });

                // Set libvlc options
                List<string> options = new List<string>
                {
                    "--quiet",
                    "--video-filter=adjust",
                    "--deinterlace=" + Settings.Instance.Get("deinterlace", "0"),
                    "--deinterlace-mode=" + Settings.Instance.Get("deinterlaceMode", "blend")
                };

                // Only the exact text "true" turns on hardware decoding.
                if (Settings.Instance.Get("useGpuAcceleration", "false") == "true")
                {
                    options.Add("--avcodec-hw=any");
                }

                // The setting holds whole seconds: values from 1 to 60 become milliseconds (5
                // gives --network-caching=5000), anything else gives 200 ms. Non-numeric text
                // makes int.Parse throw, which ends in the catch block.
                int cachingTimeSeconds = int.Parse(Settings.Instance.Get("playbackNetworkCaching", "5"), CultureInfo.InvariantCulture);
                if (cachingTimeSeconds > 0 && cachingTimeSeconds <= 60)
                    options.Add($"--network-caching={(cachingTimeSeconds * 1000)}");
                else
                    options.Add($"--network-caching=200");

                // libvlc is loaded from lib\vlc beside the entry assembly, or under the current
                // directory when the directory name is null.
                string baseDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName ?? Environment.CurrentDirectory;
                var libDirectory = new DirectoryInfo(Path.Combine(baseDirectory, @"lib\vlc"));

                // Set the options and create a media player
                VlcControl.SourceProvider.CreatePlayer(libDirectory, options.ToArray());
                MediaPlayer = VlcControl.SourceProvider.MediaPlayer;
                // Deinterlace is applied on the player as well as through the command-line option.
                MediaPlayer.Video.Deinterlace = Settings.Instance.Get("deinterlace", "0");
                MediaPlayer.Buffering += MediaPlayer_Buffering;
                MediaPlayer.Playing += MediaPlayer_Playing;
                MediaPlayer.Paused += MediaPlayer_Paused;
                MediaPlayer.Stopped += MediaPlayer_Stopped;
                MediaPlayer.EndReached += MediaPlayer_EndReached;
                MediaPlayer.EncounteredError += MediaPlayer_EncounteredError;
                MediaPlayer.LengthChanged += MediaPlayer_LengthChanged;

                // Raised after all handlers are attached, so PlayerStarted handlers get a fully
                // wired player.
                OnPlayerStarted(MediaPlayer);
            }
            catch (Exception ex)
            {
                // No player is left behind, so callers see VlcControl or MediaPlayer null, and the
                // user is told.
                VlcControl?.Dispose();
                VlcControl = null;
                MediaPlayer = null;
                Notifier.Instance.Show("NotifierBlock", Lc._("Unable to start the player"), Notifier.Types.Error, 10000);
            }
        }

        /// <summary>
        /// Runs the player's stopped notification, disposes the control and raises PlayerStopped
        /// only if a control existed. Exceptions during teardown are ignored, and both references
        /// are cleared in every case.
        /// </summary>
        public void StopPlayer()
        {
            try
            {
                MediaPlayer?.OnMediaPlayerStopped();
                VlcControl?.Dispose();
                // VlcControl is still non-null here after Dispose, because the field is cleared
                // only below.
                if (VlcControl != null) OnPlayerStopped();
            }
            catch (Exception ex)
            {
            }

            VlcControl = null;
            MediaPlayer = null;
        }

        #region Events

        /// <summary>
        /// Contrast, brightness, saturation and gamma are stored as percentages and divided by 100
        /// (150 gives 1.5); hue is taken as a whole number without scaling.
        /// </summary>
        private void PlayerControl_PlayerStarted(object sender, PlayerStartedEventArgs e)
        {
            if (VlcControl == null || MediaPlayer == null) return;

            MediaPlayer.Video.Adjustments.Contrast = (float) Convert.ToDouble(Settings.Instance.Get("videoContrast", "100")) / 100;
            MediaPlayer.Video.Adjustments.Brightness = (float) Convert.ToDouble(Settings.Instance.Get("videoBrightness", "100")) / 100;
            MediaPlayer.Video.Adjustments.Hue = (int) Convert.ToDouble(Settings.Instance.Get("videoHue", "0"));
            MediaPlayer.Video.Adjustments.Saturation = (float) Convert.ToDouble(Settings.Instance.Get("videoSaturation", "100")) / 100;
            MediaPlayer.Video.Adjustments.Gamma = (float) Convert.ToDouble(Settings.Instance.Get("videoGamma", "100")) / 100;
        }

        /// <summary>
        /// For -1 the stored Volume is kept so unmuting restores it and the popup shows "Muted".
        /// isMute is saved at once, while the level waits for Timer_Tick.
        /// </summary>
        public void PlayerControl_VolumeChanged(object sender, VolumeChangedEventArgs e)
        {
            if (_volumeChangedFirstRun)
            {
                _volumeChangedFirstRun = false;
                return;
            }

            Volume = e.Volume == -1 ? Volume : e.Volume;

            MediaControlOverlay.Volume.Text = e.Volume == -1 ? Lc._("Muted") : $"{e.Volume} %";
            MediaControlOverlay.VolumeBlock.Visibility = Visibility.Visible;
            _volumeShowTime = DateTime.Now;

            Settings.Instance.Set("isMute", e.Volume == -1 ? "true" : "false");

            if (VlcControl == null || MediaPlayer == null) return;

            // On mute the player keeps the stored level and silence comes from the IsMute flag
            // alone.
            MediaPlayer.Audio.Volume = e.Volume == -1 ? Volume : e.Volume;

            // Mute is changed only when the requested state differs from the current one.
            if (e.Volume == -1 && !_mainWindow.MediaPlayer.Audio.IsMute)
            {
                _mainWindow.MediaPlayer.Audio.IsMute = true;
            }
            else if (e.Volume >= 0 && _mainWindow.MediaPlayer.Audio.IsMute)
            {
                _mainWindow.MediaPlayer.Audio.IsMute = false;
            }
        }

        /// <summary>
        /// One wheel notch (plus or minus 120) moves the volume by 2, or by 1 when 2 would pass a
        /// bound: up from 99 gives 100, down from 1 gives 0. Other deltas are ignored.
        /// </summary>
        public void MediaControlOverlay_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta == 120)
            {
                Volume += Volume + 2 <= 100 ? 2 : 1;
                Volume = Volume > 100 ? 100 : Volume;
                OnVolumeChanged(Volume);
            }
            else if (e.Delta == -120)
            {
                Volume -= Volume - 2 >= 0 ? 2 : 1;
                Volume = Volume < 0 ? 0 : Volume;
                OnVolumeChanged(Volume);
            }
        }

        /// <summary>
        /// Double left click toggles fullscreen and cancels a pending single click. Single left
        /// click waits up to 500 ms on a background task and toggles play or pause only if no
        /// double click arrived. Right click shows the controls.
        /// </summary>
        private void MediaControlOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                _singleClickStarted = false;

                _mainWindow.ToggleFullscreen();
            }
            else if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
            {
                _singleClickStarted = true;

                Task.Run(() =>
                {
                    // Polls in 100 ms steps and stops early once a double click clears the flag.
                    for (int i = 0; _singleClickStarted && i < 5; i++)
                    {
                        Thread.Sleep(100);
                    }

                    if (_singleClickStarted && VlcControl != null)
                    {
                        // Nothing happens when no media is loaded or there is no current item.
                        if (MediaPlayer?.GetMedia() != null && CurrentPlayItem != null)
                        {
                            _mainWindow.OnPlayButtonClicked();

                            // A torrent item that is still buffering is not toggled after the play
                            // button handler runs.
                            if (CurrentPlayItem.Type == PlaylistItem.Types.Torrent && CurrentPlayItem.State == PlaylistItem.States.Buffering) return;

                            // Only the Playing and Paused states toggle. CurrentPlayItemIsPaused
                            // records the user's choice for MediaPlayer_Playing and the torrent
                            // handler.
                            switch (MediaPlayer.State)
                            {
                                case MediaStates.Playing:
                                    CurrentPlayItemIsPaused = true;
                                    MediaPlayer.Pause();
                                    break;
                                case MediaStates.Paused:
                                    CurrentPlayItemIsPaused = false;
                                    MediaPlayer.Play();
                                    break;
                            }
                        }
                    }
                });
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                _mainWindow.ShowControls();
            }
        }

        /// <summary>
        /// Below a full cache the item shows Buffering; at 100 % it shows Paused or Playing from
        /// the player's state. A cache of 42.6 is stored as BufferPercent 43, since Convert.ToInt16
        /// rounds.
        /// </summary>
        private void MediaPlayer_Buffering(object sender, VlcMediaPlayerBufferingEventArgs e)
        {
            if (VlcControl == null || MediaPlayer == null) return;

            CurrentPlayItem.State = e.NewCache < 100f ? PlaylistItem.States.Buffering : MediaPlayer.State == MediaStates.Paused ? PlaylistItem.States.Paused : PlaylistItem.States.Playing;
            CurrentPlayItem.BufferPercent = Convert.ToInt16(e.NewCache);
        }

        /// <summary>
        /// If the user has paused, playback that starts is paused again at once. Otherwise the item
        /// is marked playing, the button and layout are updated on the UI thread, and the saved
        /// volume and mute are applied again.
        /// </summary>
        private async void MediaPlayer_Playing(object sender, VlcMediaPlayerPlayingEventArgs e)
        {
            if (CurrentPlayItemIsPaused && VlcControl != null)
            {
                MediaPlayer?.Pause();
                return;
            }

            CurrentPlayItem.State = PlaylistItem.States.Playing;

            if (LiveStreamStartTime <= DateTime.MinValue) LiveStreamStartTime = DateTime.Now;

            await Dispatcher.BeginInvoke((Action) (async () =>
            {
                _mainWindow.PlayButton.Content = "\xEA16";
                _mainWindow.PlayButton.ToolTip = Lc._("Pause");

                // fill_width needs the video frame size, so it waits up to five seconds for the
                // bound image source before laying out.
                if (VideoAspectRatio == "fill_width")
                {
                    for (int attempt = 0; VlcControl != null && ContentControl.Source == null && attempt < 5; attempt++)
                        await Task.Delay(1000);

                    ChangeVideoAspectRatio();
                }
                else
                {
                    ChangeVideoAspectRatio();
                }
            }));

            int i = 0;
            if (VlcControl == null || MediaPlayer == null) return;
            try
            {
                // Applies the stored volume and saved mute again every 100 ms until the player
                // reports that volume, for at most ten tries, about one second. Errors while doing
                // so are ignored.
                while (VlcControl != null && MediaPlayer != null && MediaPlayer.Audio.Volume != Volume && i < 10)
                {
                    MediaPlayer.Audio.Volume = Volume;
                    if (Settings.Instance.Get("isMute", "false") == "true" && !MediaPlayer.Audio.IsMute) MediaPlayer.Audio.IsMute = true;

                    i++;

                    await Task.Delay(100);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A pause caused by the torrent handler shows as Buffering and leaves the play button
        /// unchanged; any other pause shows Paused.
        /// </summary>
        private void MediaPlayer_Paused(object sender, VlcMediaPlayerPausedEventArgs e)
        {
            if (_pausedByTorrentStreamService)
            {
                CurrentPlayItem.State = PlaylistItem.States.Buffering;
                return;
            }

            CurrentPlayItem.State = PlaylistItem.States.Paused;

            Dispatcher.BeginInvoke((Action) (() =>
            {
                _mainWindow.PlayButton.Content = "\xEA15";
                _mainWindow.PlayButton.ToolTip = Lc._("Play");
            }));
        }

        /// <summary>
        /// Clears both pause flags and marks the item Stopped unless it has already Ended or
        /// failed, so those states survive a stop that follows them.
        /// </summary>
        private void MediaPlayer_Stopped(object sender, VlcMediaPlayerStoppedEventArgs e)
        {
            _pausedByTorrentStreamService = false;
            CurrentPlayItemIsPaused = false;
            if (CurrentPlayItem != null && CurrentPlayItem.State != PlaylistItem.States.Ended && CurrentPlayItem.State != PlaylistItem.States.Error) CurrentPlayItem.State = PlaylistItem.States.Stopped;

            // The time texts, play button and slider are reset on the UI thread.
            Dispatcher.BeginInvoke((Action) (() =>
            {
                _mainWindow.PlayButton.Content = "\xEA15";
                _mainWindow.PlayButton.ToolTip = "Play";
                _mainWindow.CurrentTime.Text = "--:--";
                _mainWindow.TotalTime.Text = "--:--";
                _mainWindow.TotalTime.Foreground = Brushes.Black;
                _mainWindow.TotalTime.FontWeight = FontWeights.Normal;
                _mainWindow.TimeSlider.Slider.Maximum = 1;
                _mainWindow.TimeSlider.Slider.Value = 0;
                _mainWindow.TimeSlider.Slider.IsEnabled = false;
            }));

            LiveStreamStartTime = DateTime.MinValue;
        }

        /// <summary>
        /// Marks the item Ended unless it failed, then either restarts it or stops it; outside IPTV
        /// playlists it then plays the next item using Loop and Shuffle.
        /// </summary>
        private async void MediaPlayer_EndReached(object sender, VlcMediaPlayerEndReachedEventArgs e)
        {
            if (VlcControl == null || MediaPlayer == null || CurrentPlayItem == null) return;

            // An Error state is kept, so a failed item skips the restart branch and takes the stop
            // path.
            if (CurrentPlayItem?.State != PlaylistItem.States.Error) CurrentPlayItem.State = PlaylistItem.States.Ended;

            // An item that stops more than 5 s early, or any IPTV item, is restarted up to five
            // times: with Length 600000 ms and Time 590000 ms, 595000 > 590000, so it restarts.
            if (CurrentPlayItem?.State == PlaylistItem.States.Ended && (MediaPlayer.Length - 5000 > MediaPlayer.Time || CurrentPlayItem?.Playlist.GetType() == typeof(IptvPlaylist)) && _currentPlayItemRetriesCount < 5)
            {
                _currentPlayItemRetriesCount++;

                await Dispatcher.BeginInvoke((Action) (() => { CurrentPlayItem?.Restart(); }));
            }
            else
            {
                await Dispatcher.BeginInvoke((Action) (async () =>
                {
                    if (CurrentPlayItem != null)
                        await CurrentPlayItem.Stop(false);
                }));

                // IPTV items stop without moving on to the next entry.
                if (CurrentPlayItem?.Playlist.GetType() == typeof(IptvPlaylist)) return;

                await Dispatcher.BeginInvoke((Action) (() =>
                {
                    CurrentPlayItem?.PlayNext(Loop, Shuffle, false, false);
                }));
            }
        }

        /// <summary>
        /// Marks the item failed and calls the player's end-reached notification; with the Error
        /// state, MediaPlayer_EndReached takes its stop path rather than the restart.
        /// </summary>
        private void MediaPlayer_EncounteredError(object sender, VlcMediaPlayerEncounteredErrorEventArgs e)
        {
            if (VlcControl == null || MediaPlayer == null) return;

            CurrentPlayItem.IsPlaying = null;
            CurrentPlayItem.State = PlaylistItem.States.Error;

            MediaPlayer.OnMediaPlayerEndReached();
        }

        /// <summary>
        /// A duration the item already has is kept; the player's Length is used only when it is
        /// zero or negative, and listeners are notified either way.
        /// </summary>
        private void MediaPlayer_LengthChanged(object sender, VlcMediaPlayerLengthChangedEventArgs e)
        {
            if (VlcControl == null || MediaPlayer == null) return;

            if (CurrentPlayItem.Duration <= 0) CurrentPlayItem.Duration = MediaPlayer.Length;
            CurrentPlayItem.OnDurationChanged();
        }

        /// <summary>
        /// Empty gives uniform stretch at automatic size; "fill" stretches to the overlay;
        /// "fill_width" uses the full overlay width with height from the video's aspect, capped at
        /// the overlay height; "W:H" fits that ratio inside the overlay.
        /// </summary>
        public void ChangeVideoAspectRatio()
        {
            if (!string.IsNullOrEmpty(VideoAspectRatio))
            {
                if (VideoAspectRatio == "fill")
                {
                    ContentControl.Stretch = System.Windows.Media.Stretch.Fill;
                    ContentControl.Width = double.NaN;
                    ContentControl.Height = double.NaN;
                }
                else if (VlcControl != null && ContentControl.Source != null && VideoAspectRatio == "fill_width")
                {
                    ContentControl.Stretch = System.Windows.Media.Stretch.Fill;
                    ContentControl.Width = MediaControlOverlay.ActualWidth;
                    // A 1280-wide overlay showing a 1920x800 source gives a height of 1280 * 800 /
                    // 1920, about 533.3.
                    ContentControl.Height = MediaControlOverlay.ActualWidth * ContentControl.Source.Height / ContentControl.Source.Width;

                    if (ContentControl.Height > MediaControlOverlay.ActualHeight)
                    {
                        ContentControl.Height = MediaControlOverlay.ActualHeight;
                    }
                }
                else
                {
                    string[] ratio = VideoAspectRatio.Split(':');
                    if (ratio.Length == 2 && double.TryParse(ratio[0], out double ratioWidth) && double.TryParse(ratio[1], out double ratioHeight))
                    {
                        ContentControl.Stretch = System.Windows.Media.Stretch.Fill;
                        // In a 1000x500 overlay, 16:9 gives width 500 * 16 / 9, about 888.9, which
                        // fits; 4:1 gives 2000, too wide, so the width becomes 1000 and the height
                        // 1000 * 1 / 4 = 250.
                        ContentControl.Width = MediaControlOverlay.ActualHeight * ratioWidth / ratioHeight;
                        ContentControl.Height = MediaControlOverlay.ActualHeight;

                        if (ContentControl.Width > MediaControlOverlay.ActualWidth)
                        {
                            ContentControl.Width = MediaControlOverlay.ActualWidth;
                            ContentControl.Height = MediaControlOverlay.ActualWidth * ratioHeight / ratioWidth;
                        }
                    }
                }
            }
            else
            {
                ContentControl.Stretch = Stretch.Uniform;
                ContentControl.Width = double.NaN;
                ContentControl.Height = double.NaN;
            }
        }

        /// <summary>
        /// Acts only on the current torrent item whose Uri matches. A missing range pauses playback
        /// that is playing or buffering; once the range is downloaded it resumes, unless the user
        /// had paused, in which case the item only shows Paused.
        /// </summary>
        private void TorrentStreamService_CheckRangeResult(object sender, TorrentStreamService.CheckRangeResultEventArgs e)
        {
            if (VlcControl == null || MediaPlayer?.GetMedia() == null ||
                CurrentPlayItem?.Type != PlaylistItem.Types.Torrent ||
                CurrentPlayItem.Uri != e.Uri) return;

            if (!e.IsDownloaded && !_pausedByTorrentStreamService && (CurrentPlayItem.State == PlaylistItem.States.Playing || CurrentPlayItem.State == PlaylistItem.States.Buffering))
            {
                // The flag is set before Pause so that MediaPlayer_Paused shows Buffering.
                _pausedByTorrentStreamService = true;
                MediaPlayer.Pause();
            }
            else if (e.IsDownloaded && _pausedByTorrentStreamService && (CurrentPlayItem.State == PlaylistItem.States.Paused || CurrentPlayItem.State == PlaylistItem.States.Buffering))
            {
                _pausedByTorrentStreamService = false;

                if (CurrentPlayItemIsPaused)
                {
                    CurrentPlayItem.State = PlaylistItem.States.Paused;
                }
                else
                {
                    MediaPlayer.Play();
                }
            }
        }

        #endregion

        /// <summary>
        /// Each On* method invokes its event only when it has subscribers.
        /// </summary>
        public void OnPlayerStarted(VlcMediaPlayer mediaPlayer)
        {
            PlayerStarted?.Invoke(this, new PlayerStartedEventArgs(mediaPlayer));
        }

        public void OnPlayerStopped()
        {
            PlayerStopped?.Invoke(this, new PlayerStoppedEventArgs());
        }

        public void OnCurrentPlayItemChanged(PlaylistItem playlistItem)
        {
            CurrentPlayItemChanged?.Invoke(this, new CurrentPlayItemChangedEventArgs(playlistItem));
        }

        /// <summary>
        /// Pass -1 to mute or a level from 0 to 100, as PlayerControl_VolumeChanged expects.
        /// </summary>
        public void OnVolumeChanged(int volume)
        {
            VolumeChanged?.Invoke(this, new VolumeChangedEventArgs(volume));
        }
    }

    /// <summary>
    /// Gives PlayerStarted handlers the newly created player.
    /// </summary>
    public class PlayerStartedEventArgs : EventArgs
    {
        public PlayerStartedEventArgs(VlcMediaPlayer mediaPlayer)
        {
            MediaPlayer = mediaPlayer;
        }

        public virtual VlcMediaPlayer MediaPlayer { get; }
    }

    public class PlayerStoppedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Carries the item that became current.
    /// </summary>
    public class CurrentPlayItemChangedEventArgs : EventArgs
    {
        public CurrentPlayItemChangedEventArgs(PlaylistItem playlistItem)
        {
            PlaylistItem = playlistItem;
        }

        public virtual PlaylistItem PlaylistItem { get; }
    }

    /// <summary>
    /// Volume is -1 for mute, otherwise a level from 0 to 100.
    /// </summary>
    public class VolumeChangedEventArgs : EventArgs
    {
        public VolumeChangedEventArgs(int volume)
        {
            Volume = volume;
        }

        public virtual int Volume { get; }
    }
}
