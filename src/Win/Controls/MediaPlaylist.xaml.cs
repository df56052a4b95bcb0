/*
 * Adds media to the playlist grid, either appending or replacing what is already listed. The
 * constructor binds PlaylistTable to ItemsView and keeps it as Table, and Loaded puts localized
 * headers on the first two columns. OpenFiles and OpenUrl share one pattern: add items, and in
 * replace mode clear first and start the first item. Then they select MainWindow.Playlist.Media
 * and log each opened path or url to MediaLogger. Both are async void, so callers resume at the
 * first awaited Play, before the selection and logging run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Shared.Models;

namespace MediaPlayer.Win.Controls
{
    /// <summary>
    /// Interaction logic for MediaPlaylist.xaml
    /// </summary>
    public partial class MediaPlaylist
    {
        public Dictionary<string, string> LcText { get; set; }

        public MediaPlaylist()
        {
            InitializeComponent();

            Loaded += MediaPlaylist_Loaded;
            PlaylistTable.ItemsSource = ItemsView;

            Table = PlaylistTable;
        }

        /// <summary>
        /// Headers are set by each column's place in Columns, which reordering them on screen does
        /// not change.
        /// </summary>
        void MediaPlaylist_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (var column in PlaylistTable.Columns)
            {
                // Columns past the second keep whatever header they already had.
                if (PlaylistTable.Columns.IndexOf(column) == 0)
                {
                    column.Header = Lc._("Name");
                }
                else if (PlaylistTable.Columns.IndexOf(column) == 1)
                {
                    column.Header = Lc._("Duration");
                }
            }
        }

        #region Add Media Items

        public async void OpenFiles(string[] fileNames, bool isAdd)
        {
            if (isAdd)
            {
                AddItems(fileNames, PlaylistItem.Types.File);
            }
            else
            {
                ItemsCollection.Clear();

                AddItems(fileNames, PlaylistItem.Types.File);
                // An empty fileNames array leaves nothing to play, so playback is only started
                // when something was added.
                if (Items.Count > 0)
                {
                    // With shuffle on, PlayNext is called on the first item with the loop and
                    // shuffle flags instead of playing that item directly.
                    if (MainWindow.PlayerControl.Shuffle)
                    {
                        Items[0].PlayNext(MainWindow.PlayerControl.Loop, MainWindow.PlayerControl.Shuffle);
                    }
                    else
                    {
                        await Items[0].Play();
                    }
                }
            }

            // Any exception from selecting Media is swallowed, so the logging below still runs.
            try
            {
                MainWindow.Playlist.Media.IsSelected = true;
            }
            catch (Exception)
            {
            }

            // Each name is logged as media-file, in both append and replace mode.
            foreach (var fileName in fileNames)
            {
                MediaLogger.Instance.Add("media-file", fileName);
            }
        }

        public async void OpenUrl(string url, bool isAdd)
        {
            // Null, empty or whitespace-only input returns before the list is touched, so nothing
            // is cleared, played or logged.
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            if (isAdd)
            {
                AddItem(url, PlaylistItem.Types.Url);
            }
            else
            {
                ItemsCollection.Clear();
                AddItem(url, PlaylistItem.Types.Url);
                // Unlike OpenFiles, this path plays the first item directly and does not consult
                // the shuffle flag.
                await Items[0].Play();
            }

            try
            {
                MainWindow.Playlist.Media.IsSelected = true;
            }
            catch (Exception)
            {
            }

            // One entry is logged as media-url, in both append and replace mode.
            MediaLogger.Instance.Add("media-url", url);
        }

        #endregion
    }
}
