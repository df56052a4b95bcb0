/*
 * Shows recently played IPTV channels in a list built from the media logger's channel log, matched
 * by name against the loaded IPTV playlist. After Loaded it subscribes to the main window's IPTV
 * playlist, overlay and playlist tab control. The list reloads whenever the panel becomes visible
 * or an IPTV playlist opens. Selection and hover drive the overlay's EPG block, while a left click
 * or Return plays a channel and a right click toggles the channel EPG panel. The panel also sizes
 * its list and the IPTV playlist grid from the overlay size.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Models;

namespace MediaPlayer.Win.Controls
{
    /// <summary>
    ///     Interaction logic for WatchedChannels.xaml
    /// </summary>
    public partial class WatchedChannels
    {
        private readonly MainWindow _mainWindow = (MainWindow) Application.Current.MainWindow;
        /// <summary>
        /// Armed by each reload and cleared on the first ContainersGenerated status, so only the
        /// first container pass after a reload selects and focuses the top item.
        /// </summary>
        private bool _isContainersGeneratedFirstTime;

        public ObservableCollection<PlaylistItem> ItemsCollection;

        public WatchedChannels()
        {
            InitializeComponent();
            // Reloads clear and refill this same instance, so ItemsSource is set only once.
            ItemsCollection = new ObservableCollection<PlaylistItem>();
            ChannelsList.ItemsSource = ItemsCollection;
            Loaded += (sender, args) =>
            {
                _mainWindow.Playlist.IptvPlaylist.IptvPlaylistOpened += (o, eventArgs) => { LoadWatchedChannelsList(); };
                _mainWindow.PlayerControl.MediaControlOverlay.SizeChanged +=
                    (s, a) => { ChannelsListChangeSize(); };
                _mainWindow.Playlist.TabControl.SelectionChanged += PlaylistTabControl_SelectionChanged;
            };
            IsVisibleChanged += (sender, args) =>
            {
                if (!IsVisible) return;
                ChannelsListChangeSize();
                LoadWatchedChannelsList();
            };
            ChannelsList.ItemContainerGenerator.StatusChanged += (sender, args) =>
            {
                // Acts only once containers exist, since ContainerFromItem gives null before that,
                // and only on the first pass after a reload.
                if (ChannelsList.ItemContainerGenerator.Status !=
                    System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated ||
                    !_isContainersGeneratedFirstTime) return;
                _isContainersGeneratedFirstTime = false;
                if (ChannelsList.Items.Count <= 0) return;
                ChannelsList.SelectedIndex = 0;
                // Focusing the item container lets the Return handler on list items play it
                // without a click.
                if (ChannelsList.ItemContainerGenerator.ContainerFromItem(ChannelsList.SelectedItem) is
                    ListViewItem selectedListViewItem) selectedListViewItem.Focus();
            };
            ChannelsList.SelectionChanged +=
                (sender, args) =>
                {
                    // The EPG block gets the first selected channel, or null when nothing is
                    // selected; the channel EPG panel follows the selection only while it is
                    // already shown.
                    _mainWindow.PlayerControl.MediaControlOverlay.ShowEpgBlock(
                        ChannelsList.SelectedItems.Count > 0 ? ChannelsList.SelectedItems[0] as PlaylistItem : null,
                        2);
                    if (!_mainWindow.PlayerControl.IptvChannelEpg.IsVisible) return;
                    _mainWindow.PlayerControl.IptvChannelEpg.PlaylistItem =
                        ChannelsList.SelectedItems.Count > 0 ? ChannelsList.SelectedItems[0] as PlaylistItem : null;
                    _mainWindow.PlayerControl.IptvChannelEpg.ShowChannelEpg();
                };
        }

        private void PlaylistTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Requiring the TabControl itself as source ignores SelectionChanged events bubbling
            // up from nested selectors.
            if (!(e.Source is TabControl) ||
                !(e.AddedItems[0] is TabItem selectedItem)) return;
            if (selectedItem.Name != "Iptv")
            {
                Visibility = Visibility.Hidden;
                return;
            }

            // Shows the panel only when switching to the Iptv tab while hidden, with at least one
            // logged channel and both settings at "true"; a missing setting counts as "true".
            if (selectedItem.Name == "Iptv" && !IsVisible && ItemsCollection.Count > 0 &&
                Settings.Instance.Get("enableIptvChannelsLog", "true") == "true" &&
                Settings.Instance.Get("showIptvWatchedChannelsPanel", "true") == "true")
                Visibility = Visibility.Visible;
        }

        private void ListViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!(sender is ListViewItem listViewItem)) return;
            var playlistItem = (PlaylistItem) listViewItem.Content;
            _mainWindow.PlayerControl.MediaControlOverlay.ShowEpgBlock(playlistItem, 2);
        }

        private void ListViewItem_MouseLeave(object sender, MouseEventArgs e)
        {
            // On leave, the EPG block goes back to the playing item, but only if it is still
            // shown.
            if (!_mainWindow.PlayerControl.MediaControlOverlay.EpgBlock.IsVisible) return;
            _mainWindow.PlayerControl.MediaControlOverlay.ShowEpgBlock(_mainWindow.PlayerControl.CurrentPlayItem, 2);
        }

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ListViewItem listViewItem)) return;

            Play((PlaylistItem) listViewItem.Content);
        }

        private async void ListViewItem_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ListViewItem listViewItem)) return;

            var playlistItem = (PlaylistItem) listViewItem.Content;

            // Compares the exact type, so only items whose playlist is an IptvPlaylist itself are
            // handled.
            if (playlistItem == null || playlistItem.Playlist.GetType() != typeof(IptvPlaylist)) return;

            if (_mainWindow.PlayerControl.IptvChannelEpg.IsVisible)
            {
                _mainWindow.PlayerControl.IptvChannelEpg.Visibility = Visibility.Hidden;
            }
            else
            {
                _mainWindow.PlayerControl.IptvChannelEpg.PlaylistItem = playlistItem;
                _mainWindow.PlayerControl.IptvChannelEpg.Visibility = Visibility.Visible;
            }

            // If the overlay canvas has a context menu, it is closed 200 ms later.
            if (_mainWindow.PlayerControl.MediaControlOverlay.Canvas.ContextMenu != null)
            {
                await Task.Delay(200);
                _mainWindow.PlayerControl.MediaControlOverlay.Canvas.ContextMenu.IsOpen = false;
            }
        }

        private void EventSetter_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;

            if (!(sender is ListViewItem listViewItem)) return;

            Play((PlaylistItem) listViewItem.Content);
        }

        private void ScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer) sender;
            // Scrolls by the raw wheel delta in pixels: one notch up, delta 120, moves the offset
            // 120 toward the top.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
        }

        private async void Play(PlaylistItem playlistItem)
        {
            // Same exact-type IPTV check; the current item's stop is awaited before the new item
            // starts.
            if (playlistItem == null || playlistItem.Playlist.GetType() != typeof(IptvPlaylist)) return;

            if (_mainWindow.PlayerControl.CurrentPlayItem != null)
                await _mainWindow.PlayerControl.CurrentPlayItem?.Stop(false);

            await playlistItem.Play(false);
        }

        private void LoadWatchedChannelsList()
        {
            // Clearing, scrolling to the top and arming the flag happen before the early returns,
            // so an empty playlist or log still leaves an empty, reset list.
            ItemsCollection.Clear();
            ChannelsListScrollViewer.UpdateLayout();
            ChannelsListScrollViewer.ScrollToVerticalOffset(0);
            _isContainersGeneratedFirstTime = true;
            if (!_mainWindow.Playlist.IptvPlaylist.Items.Any()) return;

            // Reads at most the configured log length, 100 by default, parsed with the invariant
            // culture; a non-numeric setting makes int.Parse throw.
            var channelsLog = MediaLogger.Instance.Get("iptv-channel",
                int.Parse(Settings.Instance.Get("iptvChannelsLogLength", "100"), CultureInfo.InvariantCulture));
            if (!channelsLog.Any()) return;
            foreach (var channelName in channelsLog)
            {
                // Each logged name maps to the first item with that exact name, in log order;
                // unmatched names are skipped, and a name logged twice adds its item twice.
                var iptvPlaylistItem = _mainWindow.Playlist.IptvPlaylist.Items.FirstOrDefault(p => p.Name == channelName);
                if (iptvPlaylistItem != null) ItemsCollection.Add(iptvPlaylistItem);
            }
        }

        private void ChannelsListChangeSize()
        {
            if (!IsVisible) return;
            // The list gets the overlay height minus 310, never negative: 700 gives 390, and 300
            // gives 0.
            ChannelsList.Height = _mainWindow.PlayerControl.MediaControlOverlay.ActualHeight > 310
                ? _mainWindow.PlayerControl.MediaControlOverlay.ActualHeight - 310
                : 0;

            if (!_mainWindow.PlayerControl.IptvPlaylistGrid.IsVisible) return;
            // At 460 or less both widths collapse to 0; otherwise an overlay 1000 wide gives grid
            // 580 and tab control 540.
            if (_mainWindow.PlayerControl.MediaControlOverlay.ActualWidth <= 460)
            {
                _mainWindow.PlayerControl.IptvPlaylistGrid.Width = 0;
                _mainWindow.PlayerControl.IptvPlaylistGrid.TabControl.Width = 0;
            }
            else
            {
                _mainWindow.PlayerControl.IptvPlaylistGrid.Width =
                    _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth - 420;
                _mainWindow.PlayerControl.IptvPlaylistGrid.TabControl.Width =
                    _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth - 460;
            }
        }
    }
}
