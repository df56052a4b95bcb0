/*
 * Keeps a playlist's items in an observable collection and shows them through a filtered default
 * collection view, so favorites and blacklist entries from the shared Lists store decide what is
 * visible. Items are added by object or by file name, turning names into URIs, and the view is
 * re-filtered whenever Lists reports changed data. Subclasses supply the DataGrid in Table, and
 * the row, key and context menu handlers either play the first selected item or report menu state
 * to the main window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Models;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace MediaPlayer.Win.Controls
{
    public abstract class PlaylistBase : UserControl
    {
        public enum Filters
        {
            ShowAll,
            ShowFavorites,
            ShowFavoritesGlobal,
            HideBlacklisted,
            HideBlacklistedGlobal
        }

        protected readonly MainWindow MainWindow = (MainWindow) Application.Current.MainWindow;

        protected PlaylistBase()
        {
            // The view wraps this collection, so items added here show up through ItemsView once
            // they pass ItemsViewFilter.
            ItemsCollection = new System.Collections.ObjectModel.ObservableCollection<PlaylistItem>();
            ItemsView = CollectionViewSource.GetDefaultView(ItemsCollection);
            ItemsView.Filter = ItemsViewFilter;

            // Favorites and blacklist changes made elsewhere only take effect once the view
            // re-runs the filter.
            Lists.Instance.DataChanged += (sender, args) => { ItemsView.Refresh(); };
        }

        public ICollectionView ItemsView { get; set; }
        /// <summary>
        /// Built from the filtered view, so it holds only visible items in view order, not
        /// everything in ItemsCollection.
        /// </summary>
        public List<PlaylistItem> Items => ItemsView.OfType<PlaylistItem>().ToList();

        public System.Collections.ObjectModel.ObservableCollection<PlaylistItem> ItemsCollection;

        private bool ItemsViewFilter(object o)
        {
            if (!(o is PlaylistItem playlistItem)) return false;

            if (Filter == Filters.ShowAll) return true;

            // The global filters omit the "playlist" key and match entries by playlist type alone.
            // For example, ShowFavorites on a playlist asks for playlist_type, type "favorites"
            // and this playlist's UriHash, and an item is shown only if its Name is in that list.
            var entriesFilter = new Dictionary<string, string> {{"playlist_type", playlistItem.Playlist.GetType().Name}};
            if (Filter == Filters.ShowFavorites || Filter == Filters.ShowFavoritesGlobal)
                entriesFilter.Add("type", "favorites");
            else if (Filter == Filters.HideBlacklisted || Filter == Filters.HideBlacklistedGlobal)
                entriesFilter.Add("type", "blacklist");

            if (Filter == Filters.ShowFavorites || Filter == Filters.HideBlacklisted)
                entriesFilter.Add("playlist", playlistItem.Playlist.UriHash);

            var list = Lists.Instance.GetEntries(entriesFilter);

            if (list.Contains(playlistItem.Name))
            {
                if (Filter == Filters.ShowFavorites || Filter == Filters.ShowFavoritesGlobal) return true;
                if (Filter == Filters.HideBlacklisted)
                    return false;
                if (Filter == Filters.HideBlacklistedGlobal)
                    return false;
            }
            else
            {
                if (Filter == Filters.ShowFavorites || Filter == Filters.ShowFavoritesGlobal)
                    return false;
                if (Filter == Filters.HideBlacklisted || Filter == Filters.HideBlacklistedGlobal)
                    return true;
            }

            return false;
        }

        public virtual void AddItem(PlaylistItem playlistItem)
        {
            // An item already in the collection is not added a second time.
            if (!ItemsCollection.Contains(playlistItem)) ItemsCollection.Add(playlistItem);
        }

        public virtual void AddItem(string fileName, PlaylistItem.Types type)
        {
            var uri = Helpers.PathToUri(fileName);
            // Names that do not convert to a URI are dropped without adding anything.
            if (uri == null) return;

            // Files are named by their file name; other types use the URI's path and query.
            var playlistItem = new PlaylistItem
            {
                Name = type == PlaylistItem.Types.File ? System.IO.Path.GetFileName(fileName) : uri.PathAndQuery,
                File = fileName,
                Uri = uri,
                Type = type,
                Playlist = this
            };

            AddItem(playlistItem);
        }

        public virtual void AddItems(string[] fileNames, PlaylistItem.Types type)
        {
            foreach (var fileName in fileNames) AddItem(fileName, type);
        }

        public Uri Uri;
        /// <summary>
        /// Its value is what the filter compares against the "playlist" key of list entries.
        /// </summary>
        public string UriHash => Formatters.StringToHash(Uri?.OriginalString);
        public string EpgSource { get; set; }

        public Filters Filter { get; set; }
        public DataGrid Table;

        protected void SetContextMenuOpened(object sender, ContextMenuEventArgs e)
        {
            MainWindow.OnContextMenuStatusChanged(true);
        }

        protected void SetContextMenuClosed(object sender, ContextMenuEventArgs e)
        {
            MainWindow.OnContextMenuStatusChanged(false);
        }

        protected virtual void Row_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Play();
        }

        protected virtual void EventSetter_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) Play();
        }

        protected virtual void ScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer) sender;
            // Delta is positive when the wheel turns up, so a Delta of 120 lowers the offset by
            // 120 and scrolls toward the top.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
        }

        protected virtual async void Play()
        {
            // Table must be assigned before this runs; with nothing selected it does nothing, and
            // with several rows selected only the first is played.
            if (Table.SelectedItems.Count <= 0) return;

            if (Table.SelectedItems[0] is PlaylistItem playlistItem)
                await playlistItem.Play(false);
        }

        /// <summary>
        /// Holds full screen off while the menu is open; the Closed handler releases it.
        /// </summary>
        protected void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            MainWindow.BlockFullScreen = true;
        }

        protected void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            MainWindow.BlockFullScreen = false;
        }
    }
}
