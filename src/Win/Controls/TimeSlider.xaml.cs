/*
 * Drives the seek slider for the playing media and, for torrent items, a strip showing which
 * pieces are downloaded. A shared timer tick copies the player time into the slider at most every
 * 800 ms, but only while media is playing and no drag is in progress. Clicks and drag releases
 * write the slider value back to the player. When the play item changes, one TextBlock per piece
 * in the item's piece range is built, and while the controls are visible each is shaded light gray
 * once its piece is downloaded. Hovering shows the time under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Models;

namespace MediaPlayer.Win.Controls
{
    /// <summary>
    /// Interaction logic for TimeSlider.xaml
    /// </summary>
    public partial class TimeSlider : UserControl
    {
        /// <summary>
        /// Throws InvalidCastException at construction unless the application's main window is a
        /// MainWindow.
        /// </summary>
        readonly MainWindow _mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first eligible tick updates the slider at once.
        /// </summary>
        DateTime _lastSliderValueUpdate;
        DateTime _lastTorrentPiecesCheck;

        /// <summary>
        /// Keyed by piece index, from TorrentPiecesMap[0] to TorrentPiecesMap[1] inclusive.
        /// </summary>
        readonly Dictionary<int, TextBlock> _canvasPanels;

        PlaylistItem _playlistItem;
        /// <summary>
        /// Once true, piece polling stops until the next play item change resets it.
        /// </summary>
        bool _torrentDownloadFinished;

        public event EventHandler<TimeChangedEventArgs> TimeChanged;

        public TimeSlider()
        {
            InitializeComponent();

            _canvasPanels = new Dictionary<int, TextBlock>();

            Loaded += TimeSlider_Loaded;

            // When the OS version string starts with this prefix, piece widths are not recomputed
            // on resize and keep the values set when the item changed.
            if (!Environment.OSVersion.VersionString.StartsWith("Microsoft Windows NT 6.1.76"))
            {
                SliderCanvas.SizeChanged += SliderCanvas_SizeChanged;
            }

            // Ticks arrive from construction on, before Loaded, so Timer_Tick guards against a
            // missing player.
            Timer.Instance.Tick += Timer_Tick;
        }

        void TimeSlider_Loaded(object sender, RoutedEventArgs e)
        {
            _mainWindow.PlayerControl.CurrentPlayItemChanged += PlayerControl_CurrentPlayItemChanged;

            // handledEventsToo is true, so this handler still runs after Slider has marked the
            // click as handled.
            Slider.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Slider_OnPreviewMouseLeftButtonDown), true);
        }

        void SliderCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            try
            {
                if ((_playlistItem == null) ||
                    (_playlistItem.Playlist.GetType() != typeof(TorrentPlaylist)) ||
                    (SliderTorrentProgress.Children.Count < 1))
                {
                    return;
                }

                // Each block gets an equal share of the width plus one pixel, which overlaps the
                // -1 right margin. For example, 600 px across 200 pieces gives 600/200+1 = 4.
                var width = SliderCanvas.ActualWidth / SliderTorrentProgress.Children.Count + 1;
                foreach (var textBlock in SliderTorrentProgress.Children.OfType<TextBlock>().ToArray())
                {
                    textBlock.Width = width;
                }
            }
            catch (Exception)
            {
            }
        }

        void PlayerControl_CurrentPlayItemChanged(object sender, CurrentPlayItemChangedEventArgs e)
        {
            _canvasPanels.Clear();
            SliderTorrentProgress.Children.Clear();

            _playlistItem = e.PlaylistItem;

            if ((_playlistItem == null) ||
                (_playlistItem.Playlist.GetType() != typeof(TorrentPlaylist)) ||
                (_playlistItem.TorrentHandle == null))
            {
                // Clearing it makes SizeChanged and Timer_Tick skip piece work for non-torrent
                // items.
                _playlistItem = null;

                return;
            }

            _torrentDownloadFinished = false;

            // The piece range is inclusive. For example, pieces 10..59 give 50 blocks, and a 500
            // px canvas gives 500/50+1 = 11 each.
            var width = SliderCanvas.ActualWidth / (_playlistItem.TorrentPiecesMap[1] - _playlistItem.TorrentPiecesMap[0] + 1) + 1;

            for (var i = _playlistItem.TorrentPiecesMap[0]; i <= _playlistItem.TorrentPiecesMap[1]; i++)
            {
                var textBlock = new TextBlock
                {
                    Width = width,
                    Margin = new Thickness(0, 0, -1, 0)
                };
                _canvasPanels[i] = textBlock;

                SliderTorrentProgress.Children.Add(textBlock);
            }
        }

        void Timer_Tick(object sender, Timer.TickEventArgs e)
        {
            if ((_mainWindow.PlayerControl.VlcControl == null) || (_mainWindow.MediaPlayer == null))
            {
                return;
            }

            // Seek handlers stamp _lastSliderValueUpdate, which defers this sync so the slider is
            // not pulled back right after a seek.
            if ((_lastSliderValueUpdate.AddMilliseconds(800) < e.Time) && !_dragStarted &&
                (_mainWindow.MediaPlayer.State == Vlc.DotNet.Core.Interops.Signatures.MediaStates.Playing))
            {
                Slider.Value = _mainWindow.MediaPlayer.Time;
                _lastSliderValueUpdate = DateTime.Now;
            }

            // While the controls are hidden the slider still syncs, but piece shading is skipped.
            if (!_mainWindow.PlayerControls.IsVisible)
            {
                return;
            }

            if ((_playlistItem?.TorrentHandle != null) &&
                !_torrentDownloadFinished &&
                (_lastTorrentPiecesCheck.AddMilliseconds(500) < e.Time))
            {
                for (var i = _playlistItem.TorrentPiecesMap[0]; i <= _playlistItem.TorrentPiecesMap[1]; i++)
                {
                    if (_canvasPanels.ContainsKey(i))
                    {
                        _canvasPanels[i].Background = _playlistItem.TorrentHandle.have_piece(i) ? Brushes.LightGray : Brushes.Transparent;
                    }
                }

                // After the status reports finished, the blocks keep their last colours.
                _torrentDownloadFinished = _playlistItem.TorrentHandle.status().is_finished;

                _lastTorrentPiecesCheck = DateTime.Now;
            }
        }

        void Slider_OnMouseMove(object sender, MouseEventArgs e)
        {
            // Returns when the sender is not a Slider, has no positive duration, or is disabled.
            if (! (sender is Slider slider) || !(slider.Maximum > 0) || !slider.IsEnabled)
            {
                return;
            }

            if (!TimeTooltip.IsOpen)
            {
                TimeTooltip.IsOpen = true;
            }

            var position = e.GetPosition(slider);
            // Centres the tooltip horizontally on the pointer, 30 units above it.
            TimeTooltip.HorizontalOffset = position.X - (TimeTooltipPanel.ActualWidth / 2);
            TimeTooltip.VerticalOffset = position.Y - 30;

            // Pointer fraction times duration. For example, width 400, X 100 and Maximum 200000
            // give 0.25*200000 = 50000.
            var time = slider.Maximum * (1.0 / slider.ActualWidth * e.GetPosition(slider).X);
            TimeTooltipText.Text = Formatters.LongToTime((long)time);
        }

        void Slider_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (! (sender is Slider slider) || !(slider.Maximum > 0) || !slider.IsEnabled)
            {
                return;
            }

            // Seeks to the slider value and stamps the sync time so the next tick within 800 ms
            // leaves the slider alone.
            _mainWindow.MediaPlayer.Time = (long)slider.Value;
            _lastSliderValueUpdate = Timer.Time;
        }

        void Slider_OnMouseLeave(object sender, MouseEventArgs e)
        {
            TimeTooltip.IsOpen = false;
        }

        void Slider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The time text update is queued on the dispatcher rather than set inline.
            Dispatcher.BeginInvoke(new Action(() => {
                _mainWindow.CurrentTime.Text = Formatters.LongToTime(Convert.ToInt64(e.NewValue));
            }));
        }

        /// <summary>
        /// True from drag start to drag completion; while set, Timer_Tick does not overwrite the
        /// slider.
        /// </summary>
        bool _dragStarted;

        void Slider_OnDragStarted(object sender, DragStartedEventArgs e)
        {
            _dragStarted = true;
        }

        void Slider_OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            _dragStarted = false;

            // The seek happens on release, not during the drag.
            _mainWindow.MediaPlayer.Time = (long)Slider.Value;
            _lastSliderValueUpdate = Timer.Time;
        }

        public void OnTimeChanged(long time)
        {
            // With no subscribers the ?. call does nothing.
            TimeChanged?.Invoke(this, new TimeChangedEventArgs(time));
        }
    }
}
