/*
 * Shows the IPTV playlist as a category tab strip over a channel grid, both inside scroll viewers
 * that scroll by wheel or by dragging with mouse capture. A press records the pointer and the
 * channel or tab under it. The release plays the channel or selects the tab only if the pointer
 * coordinate is exactly unchanged, so any drag counts as scrolling. Each category's vertical
 * position is kept by group name and restored on selection, when the selected tab is also centred.
 * Hover previews a channel's EPG, and right-click toggles the channel EPG overlay.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Models;
using VisualTreeHelper = MediaPlayer.Shared.Components.VisualTreeHelper;

namespace MediaPlayer.Win.Controls
{
    /// <summary>
    /// Interaction logic for IptvPlaylistGrid.xaml
    /// </summary>
    public partial class IptvPlaylistGrid
    {
        private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;
        /// <summary>
        /// Category group pressed on; it is selected on release only if the press did not become a
        /// horizontal drag, then cleared.
        /// </summary>
        private CollectionViewGroup _tabControlSelectedItem;
        /// <summary>
        /// Channel pressed on, pending the release that decides whether it was a click; cleared
        /// after every release.
        /// </summary>
        private PlaylistItem _playlistItem;
        /// <summary>
        /// Press position relative to this control, shared by channel clicks (compared on Y) and
        /// tab clicks (compared on X).
        /// </summary>
        private Point _mousePoint;
        /// <summary>
        /// _dragMousePoint and _dragOffset hold the press point inside a scroll viewer and that
        /// viewer's offset at the press; both drags share them, since only one element can hold
        /// mouse capture at a time.
        /// </summary>
        private Point _dragMousePoint;
        private double _dragOffset;
        /// <summary>
        /// Channel list offset per category, keyed by group name with null mapped to an empty
        /// string; a category never scrolled has no entry and restores to the top.
        /// </summary>
        private readonly Dictionary<string, double> _verticalOffsetsDictionary = new Dictionary<string, double>();
        public ICollectionView ItemsView => _mainWindow.Playlist.IptvPlaylist.ItemsView;

        public IptvPlaylistGrid()
        {
            InitializeComponent();

            Loaded += IptvPlaylistGrid_Loaded;
        }

        private void IptvPlaylistGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Each group of the shared ItemsView becomes one category tab.
            TabControl.ItemsSource = ItemsView.Groups;

            MouseMove += _mainWindow.PlayerControl.MediaControlOverlay.MediaControlOverlay_MouseMove;
            IsVisibleChanged += (s, args) => { TabControlChangeSize(); };
            _mainWindow.PlayerControl.MediaControlOverlay.SizeChanged += (o, args) => { TabControlChangeSize(); };

            _mainWindow.Playlist.TabControl.SelectionChanged += PlaylistTabControl_SelectionChanged;
        }

        private void PlaylistTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so selections in nested selectors inside the playlist also
            // arrive here; only changes raised by a TabControl are handled.
            if (!(e.Source is TabControl))
            {
                return;
            }

            if (!(e.AddedItems[0] is TabItem tabItem))
            {
                return;
            }

            // Any tab other than the one named Iptv hides the grid; on Iptv it is shown only when
            // the showIptvPlaylistGrid setting is the string true, otherwise its visibility stays
            // as it was.
            if (tabItem.Name != "Iptv")
            {
                Visibility = Visibility.Hidden;
                return;
            }

            if (Settings.Instance.Get("showIptvPlaylistGrid", "false") == "true" && tabItem.Name == "Iptv")
            {
                Visibility = Visibility.Visible;
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(TabControl.SelectedItem is CollectionViewGroup selectedTab))
            {
                return;
            }

            // The scroll viewers sit inside templates, so they are found by walking the visual
            // tree and told apart by name.
            ICollection<ScrollViewer> scrollViewers = VisualTreeHelper.GetVisualChildren<ScrollViewer>(this);

            if (!scrollViewers.Any())
            {
                return;
            }

            ScrollViewer categoriesScrollViewer = null;
            foreach (ScrollViewer scrollViewer in scrollViewers)
            {
                switch (scrollViewer.Name)
                {
                    case "ChannelsScrollViewer":
                        {
                            // Restores this category's saved offset, or the top when none was
                            // saved.
                            double verticalOffset = !_verticalOffsetsDictionary.ContainsKey((string)selectedTab.Name ?? "")
                                ? 0
                                : _verticalOffsetsDictionary[(string)selectedTab.Name ?? ""];
                            scrollViewer.ScrollToVerticalOffset(verticalOffset);

                            break;
                        }
                    case "ChannelsCategoriesScrollViewer":
                        categoriesScrollViewer = scrollViewer;
                        break;
                }
            }

            ICollection<UniformGrid> uniformGrids = VisualTreeHelper.GetVisualChildren<UniformGrid>(this);

            if (!uniformGrids.Any() || categoriesScrollViewer == null)
            {
                return;
            }

            foreach (UniformGrid grid in uniformGrids)
            {
                // ReSharper disable once InvertIf
                if (grid.Name == "ChannelsCategoriesUniformGrid")
                {
                    foreach (TabItem tab in grid.Children.OfType<TabItem>().ToArray())
                    {
                        if (tab.IsSelected)
                        {
                            // Centres the selected tab: its centre x in TabControl coordinates
                            // minus half the TabControl's width is how far it sits off centre; a
                            // tab at x 700 and 100 wide in a 1000 wide control gives 750 - 500, so
                            // the strip scrolls 250 further right.
                            GeneralTransform transform = tab.TransformToVisual(TabControl);
                            var point = transform.Transform(new Point());
                            double x = point.X + (tab.ActualWidth / 2);
                            double adjustOffset = x - (TabControl.ActualWidth / 2);
                            categoriesScrollViewer.ScrollToHorizontalOffset(categoriesScrollViewer
                                .HorizontalOffset + adjustOffset);

                            break;
                        }
                    }

                    break;
                }
            }
        }

        private void ListViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!(sender is ListViewItem item))
            {
                return;
            }

            var playlistItem = (PlaylistItem)item.Content;
            // Hovering a channel shows its programme information in the overlay's EPG block.
            _mainWindow.PlayerControl.MediaControlOverlay.ShowEpgBlock(playlistItem, 2);
        }

        private void ListViewItem_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving a channel switches the EPG block back to the item now playing, but only
            // while the block is shown.
            if (!_mainWindow.PlayerControl.MediaControlOverlay.EpgBlock.IsVisible)
            {
                return;
            }

            _mainWindow.PlayerControl.MediaControlOverlay.ShowEpgBlock(_mainWindow.PlayerControl.CurrentPlayItem,
                2);
        }

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ListViewItem item))
            {
                return;
            }

            // Measured against the whole grid, so the value changes only when the pointer itself
            // moves.
            _mousePoint = e.GetPosition(this);
            _playlistItem = (PlaylistItem)item.Content;
        }

        private async void ListViewItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click is a release at exactly the press Y; any vertical movement, as in a
            // drag-scroll, skips playback. The current item is stopped and awaited before the new
            // one starts.
            if (_playlistItem != null && _mousePoint.Y.Equals(e.GetPosition(this).Y))
            {
                if (_mainWindow.PlayerControl.CurrentPlayItem != null)
                {
                    await _mainWindow.PlayerControl.CurrentPlayItem.Stop();
                }

                await _playlistItem.Play();
            }

            // Cleared whatever the outcome, so a later release with no press on a channel plays
            // nothing.
            _playlistItem = null;
        }

        private void ListViewItem_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ListViewItem item))
            {
                return;
            }

            var playlistItem = (PlaylistItem)item.Content;

            // The EPG overlay opens only for items whose playlist is exactly an IptvPlaylist.
            if (playlistItem == null || playlistItem.Playlist.GetType() != typeof(IptvPlaylist))
            {
                return;
            }

            if (_mainWindow.PlayerControl.IptvChannelEpg.IsVisible)
            {
                _mainWindow.PlayerControl.IptvChannelEpg.Visibility = Visibility.Hidden;
            }
            else
            {
                // PlaylistItem is set before Visibility so that the EPG control's visibility
                // handler renders this channel.
                _mainWindow.PlayerControl.IptvChannelEpg.PlaylistItem = playlistItem;
                _mainWindow.PlayerControl.IptvChannelEpg.Visibility = Visibility.Visible;
            }
        }

        private void ChannelsScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is ScrollViewer scrollViewer))
            {
                return;
            }

            // Subtracting Delta makes a wheel turn toward the user (negative Delta) raise the
            // offset and scroll down; the result is stored for the selected category.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);

            if (TabControl.SelectedItem is CollectionViewGroup selectedTab)
            {
                _verticalOffsetsDictionary[(string)selectedTab.Name ?? ""] = scrollViewer.VerticalOffset;
            }
        }

        private void ChannelsScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ScrollViewer scrollViewer))
            {
                return;
            }

            _dragMousePoint = e.GetPosition(scrollViewer);
            _dragOffset = scrollViewer.VerticalOffset;
            // Capture keeps move and release events on the viewer even when the pointer crosses
            // channel items or leaves the viewer, which lets PreviewMouseMove drive the drag.
            scrollViewer.CaptureMouse();
        }

        private void ChannelsScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // With capture held since the press, the release is routed to the viewer rather
                // than the channel item, so the click check is run from here once capture is
                // released.
                scrollViewer.ReleaseMouseCapture();
            }

            ListViewItem_PreviewMouseLeftButtonUp(sender, e);
        }

        private void ChannelsScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is ScrollViewer scrollViewer))
            {
                return;
            }

            // ReSharper disable once InvertIf
            if (scrollViewer.IsMouseCaptured)
            {
                // The offset follows the pointer: pressing at offset 200 and moving up 50 pixels
                // gives 250, so the content moves with the pointer.
                scrollViewer.ScrollToVerticalOffset(_dragOffset + (_dragMousePoint.Y - e.GetPosition(scrollViewer).Y));

                if (TabControl.SelectedItem is CollectionViewGroup selectedTab)
                {
                    _verticalOffsetsDictionary[(string)selectedTab.Name ?? ""] = scrollViewer.VerticalOffset;
                }
            }
        }

        private void ChannelsCategoriesScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is ScrollViewer scrollViewer))
            {
                return;
            }

            // Horizontal counterpart of the channel wheel scrolling; category strip offsets are
            // not stored.
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
        }

        private void ChannelsCategoriesScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ScrollViewer scrollViewer))
            {
                return;
            }

            _dragMousePoint = e.GetPosition(scrollViewer);
            _dragOffset = scrollViewer.HorizontalOffset;
            scrollViewer.CaptureMouse();
        }

        private void ChannelsCategoriesScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ScrollViewer scrollViewer))
            {
                return;
            }

            scrollViewer.ReleaseMouseCapture();
            // As with channels, the captured viewer receives the release, so the tab click check
            // is called from here.
            TabControlTabItem_PreviewMouseLeftButtonUp(sender, e);
        }

        private void ChannelsCategoriesScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is ScrollViewer scrollViewer))
            {
                return;
            }

            // ReSharper disable once InvertIf
            if (scrollViewer.IsMouseCaptured)
            {
                scrollViewer.ScrollToHorizontalOffset(_dragOffset + (_dragMousePoint.X - e.GetPosition(scrollViewer).X));
            }
        }

        private void TabControlTabItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is TabItem item))
            {
                return;
            }

            _mousePoint = e.GetPosition(this);
            _tabControlSelectedItem = (CollectionViewGroup)item.Content;
        }

        private void TabControlTabItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A tab counts as clicked only when the release X equals the press X exactly;
            // horizontal drags leave the selection unchanged.
            if (_tabControlSelectedItem != null && _mousePoint.X.Equals(e.GetPosition(this).X))
            {
                TabControl.SelectedItem = _tabControlSelectedItem;
            }

            _tabControlSelectedItem = null;
        }

        private void TabControlChangeSize()
        {
            // A hidden grid is not resized; the IsVisibleChanged hook resizes it when it appears.
            if (!IsVisible)
            {
                return;
            }

            Width = _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth;
            // Clamped at 0: a size below zero throws.
            TabControl.Width = System.Math.Max(0,
                _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth -
                40);
            TabControl.Height = System.Math.Max(0, _mainWindow.PlayerControl.MediaControlOverlay.ActualHeight - 280);

            // ReSharper disable once InvertIf
            if (_mainWindow.PlayerControl.MediaControlOverlay.WatchedChannels.IsVisible)
            {
                // While the watched-channels panel is visible the grid narrows to leave room for
                // it: an overlay 1000 wide gives a control of 580 and a TabControl of 540, and at
                // 460 or less both collapse to 0 instead of going negative.
                if (_mainWindow.PlayerControl.MediaControlOverlay.ActualWidth <= 460)
                {
                    Width = 0;
                    TabControl.Width = 0;
                    return;
                }

                Width = _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth -
                        420;
                TabControl.Width = _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth -
                                   460;
            }
        }
    }
}
