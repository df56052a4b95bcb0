/*
 * Shows an IPTV channel list that is loaded from an M3U file or URL, grouped by category and
 * filtered by a menu choice that is saved in the settings. Opening a list, or the first load of
 * the control, raises an event that starts the EPG updater. The updater downloads XMLTV guides
 * into a local cache and reads them into the channels. A slow timer refreshes each channel's
 * current programme title and progress once a minute. It also restarts the updater a day after the
 * last run. The flag EpgUpdaterIsRunning and the shared cancellation source make sure only one
 * update runs at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Parsers;
using MediaPlayer.Shared.Models;
using MediaPlayer.Win.Components;
using NLog;
using Gettext = MediaPlayer.Shared.Components.Gettext;
using Timer = MediaPlayer.Shared.Components.Timer;

namespace MediaPlayer.Win.Controls
{
    /// <summary>
    /// Interaction logic for IptvPlaylist.xaml
    /// </summary>
    public partial class IptvPlaylist : PlaylistBase
    {
        /// <summary>
        /// Raised through OnIptvPlaylistOpened after a list is opened while the control is loaded,
        /// or on the first Loaded event when a list already exists; the constructor's handler
        /// starts the EPG updater from it.
        /// </summary>
        public event EventHandler<IptvPlaylistOpenedEventArgs> IptvPlaylistOpened;

        #region Private variables

        private NLog.Logger Logger { get; } = NLog.LogManager.GetCurrentClassLogger();
        private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;
        /// <summary>
        /// Set to false on the first Loaded event, so that later Loaded events, such as after the
        /// control is reattached, do not restore the list or start playback again.
        /// </summary>
        private bool _isFirstRunLoaded = true;
        /// <summary>
        /// The time the last EPG update started; MinValue means none has started yet, which keeps
        /// the daily restart in Timer_SlowTick from running before the first update.
        /// </summary>
        private DateTime _lastIptvEpgUpdate = DateTime.MinValue;
        /// <summary>
        /// The time the last pass over channel programmes finished; the slow timer compares it with
        /// its tick time to refresh at most once a minute.
        /// </summary>
        private DateTime _lastIptvChannelCurrentProgrammeUpdate = DateTime.MinValue;
        /// <summary>
        /// True while RunEpgUpdater is between its start and its end; a newer call waits on this
        /// flag before it starts its own work.
        /// </summary>
        public bool EpgUpdaterIsRunning = false;
        /// <summary>
        /// The source of the newest updater run; a new run cancels the previous one through it, and
        /// the run that owns it clears it when it ends.
        /// </summary>
        public CancellationTokenSource EpgUpdaterCancellationTokenSource = null;

        #endregion

        public IptvPlaylist()
        {
            Initialized += IptvPlaylist_Initialized;
            InitializeComponent();
            Loaded += IptvPlaylist_Loaded;
            // The table shows ItemsView, so the category grouping and the filter refreshes below
            // act on what the user sees.
            PlaylistTable.ItemsSource = ItemsView; // Assign default ItemsView
            Table = PlaylistTable;
            Table.SelectionChanged += (sender, args) =>
            {
                // Selecting a row shows the guide block for the first selected channel, or clears
                // it with null when the selection is empty.
                _mainWindow.PlayerControl.MediaControlOverlay.ShowEpgBlock(Table.SelectedItems.Count > 0 ? Table.SelectedItems[0] as PlaylistItem : null, 2);
                // The full channel guide panel follows the selection only while it is open.
                if (_mainWindow.PlayerControl.IptvChannelEpg.IsVisible)
                {
                    _mainWindow.PlayerControl.IptvChannelEpg.PlaylistItem = Table.SelectedItems.Count > 0 ? Table.SelectedItems[0] as PlaylistItem : null;
                    _mainWindow.PlayerControl.IptvChannelEpg.ShowChannelEpg();
                }
            };
            // Rows are grouped by each item's Category property; the expander handlers below save
            // and restore each group's open state.
            ItemsView.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
            ToggleIptvPlaylistGridButton.Click += ToggleIptvPlaylistGridButton_Click;
            FilterButton.Click += FilterButton_Click;
            IptvPlaylistOpened += (sender, args) =>
            {
                try
                {
                    // Any updater that is still running is cancelled, so that a newly opened list
                    // gets a fresh update instead of one read against the old channels.
                    if (Settings.Instance.Get("autoStartEpgUpdater", "true") == "true")
                    {
                        if (EpgUpdaterCancellationTokenSource != null)
                        {
                            if (EpgUpdaterCancellationTokenSource.Token.CanBeCanceled)
                            {
                                EpgUpdaterCancellationTokenSource.Cancel();
                            }
                        }

                        EpgUpdaterCancellationTokenSource = new CancellationTokenSource();
                        CancellationToken ct = EpgUpdaterCancellationTokenSource.Token;
                        // The token passed to Task.Run only keeps the task from starting after
                        // cancellation; the updater itself checks the source it is given.
                        Task.Run(() =>
                        {
                            Thread.Sleep(5000); // Wait 5 seconds for all major operations to complete
                            RunEpgUpdater(EpgUpdaterCancellationTokenSource);
                        }, ct);
                    }
                }
                catch (Exception e) { /* ignored */ }
            };
            // The slow tick drives both the once-a-minute refresh of current programmes and the
            // daily restart of the EPG updater.
            Timer.Instance.SlowTick += Timer_SlowTick;
        }

        /// <summary>
        /// Both checks run on every slow tick; each has its own time gate, so most ticks do
        /// nothing.
        /// </summary>
        private void Timer_SlowTick(object sender, Timer.TickEventArgs e)
        {
            // Check current IPTV channels programmes 
            if (_lastIptvChannelCurrentProgrammeUpdate.AddMinutes(1) < e.Time && IsLoaded && _mainWindow.IsVisible && _mainWindow.Playlist.IsVisible && _mainWindow.Playlist.Iptv.IsSelected && Items.Any())
            {
                // The refresh runs off the UI thread and only while the IPTV tab is shown with at
                // least one channel, since the titles and percents are only seen there.
                Task.Run(() =>
                {
                    // The current local time as a 14-digit number in year, month, day, hour,
                    // minute and second order, so a later time is always a larger number; it is
                    // the key passed to each channel's programme query.
                    long nowLong = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    foreach (PlaylistItem item in Items)
                    {
                        // A channel without guide data has its title and progress cleared, so old
                        // values from an earlier list or update do not stay on screen.
                        if (item.IptvChannelProgrammes == null)
                        {
                            item.IptvChannelCurrentProgrammeTitle = null;
                            item.IptvChannelCurrentProgrammePercent = 0;
                            continue;
                        }

                        try
                        {
                            var programmeItems = item.IptvChannelProgrammes.Query(nowLong);
                            if (!programmeItems.Any())
                            {
                                item.IptvChannelCurrentProgrammeTitle = null;
                                item.IptvChannelCurrentProgrammePercent = 0;
                                continue;
                            }

                            // Only the first returned programme is used, and only its first title,
                            // shown as start time, stop time and title.
                            foreach (var programmeItem in programmeItems)
                            {
                                IptvChannelProgramme programme = programmeItem.IptvChannelProgramme;
                                foreach (var programmeTitle in programme.Titles)
                                {
                                    item.IptvChannelCurrentProgrammeTitle = programme.Start.ToShortTimeString() + " - " + programme.Stop.ToShortTimeString() + " " + programmeTitle.Value;
                                    break;
                                }

                                // The progress is the elapsed share of the programme rounded to
                                // two places, times 100; for a 60-minute programme 15 minutes in,
                                // 15/60 = 0.25 gives 25.
                                var totalTime = programme.Stop.Ticks - programme.Start.Ticks;
                                var elapsedTime = DateTime.Now.Ticks - programme.Start.Ticks;
                                item.IptvChannelCurrentProgrammePercent = Math.Round((double)elapsedTime / totalTime, 2) * 100;

                                break;
                            }
                        }
                        catch (Exception) { /* ignored */ }
                    }
                    // The time is recorded after all channels are done, so the next refresh is
                    // counted from the end of this pass.
                    _lastIptvChannelCurrentProgrammeUpdate = e.Time;
                });
            }

            // Check EPG updater interval
            if (Settings.Instance.Get("autoStartEpgUpdater", "true") == "true" && _lastIptvEpgUpdate > DateTime.MinValue && _lastIptvEpgUpdate.AddDays(1) < e.Time)
            {
                try
                {
                    // The running update, if any, is cancelled first; RunEpgUpdater then waits for
                    // it to end before starting the new one.
                    if (EpgUpdaterCancellationTokenSource != null)
                    {
                        if (EpgUpdaterCancellationTokenSource.Token.CanBeCanceled)
                        {
                            EpgUpdaterCancellationTokenSource.Cancel();
                        }
                    }

                    EpgUpdaterCancellationTokenSource = new CancellationTokenSource();
                    CancellationToken ct = EpgUpdaterCancellationTokenSource.Token;
                    Task.Run(() =>
                    {
                        RunEpgUpdater(EpgUpdaterCancellationTokenSource);
                    }, ct);
                }
                catch (Exception ex) { /* ignored */ }
            }
        }

        private void IptvPlaylist_Initialized(object sender, EventArgs e)
        {
        }

        private async void IptvPlaylist_Loaded(object sender, RoutedEventArgs e)
        {
            // The restore below runs only on the first Loaded event.
            if (!_isFirstRunLoaded)
            {
                return;
            }
            _isFirstRunLoaded = false;

            // A list opened before this control loaded is kept, and the EPG update that its open
            // left until now starts; its saved filter and the filter menu are restored below.
            var isOpenedBeforeLoad = Items.Count > 0;
            if (isOpenedBeforeLoad)
            {
                OnIptvPlaylistOpened();
            }

            // Playback of the last channel starts either when auto-start is on, or when resume is
            // on and the saved state of the last item was playing.
            var resumePlayback = Settings.Instance.Get("continueLastIptvPlaylistPlayback", "true") == "true";
            var autoPlayLastPlaylist = Settings.Instance.Get("autoStartLastIptvPlaylistPlayback", "false") == "true";

            // The last list is loaded only when nothing was opened before load, so that a list
            // opened earlier, for example from the command line, is not replaced.
            if (!isOpenedBeforeLoad && Settings.Instance.Get("autoLoadLastIptvPlaylist", "true") == "true")
            {
                string lastIptvPlaylist = Settings.Instance.Get("lastIptvPlaylist", "");
                if (!string.IsNullOrWhiteSpace(lastIptvPlaylist))
                {
                    // The && is evaluated before the ||, so auto-start alone is enough, while
                    // resume also needs the saved state to be playing.
                    var startPlayback = autoPlayLastPlaylist || resumePlayback && Settings.Instance.Get("lastIptvPlaylistItemState", "stopped") == "playing";
                    // The saved value is the prefix "file_" or "url_" followed by the path, as
                    // written by OpenFileAsync and OpenUrlAsync; the substrings remove the prefix
                    // and its underscore, for example "url_X" gives "X".
                    if (lastIptvPlaylist.Substring(0, 4) == "file")
                    {
                        await OpenFileAsync(lastIptvPlaylist.Substring(5, lastIptvPlaylist.Length - 5), startPlayback);
                    }
                    else if (lastIptvPlaylist.Substring(0, 3) == "url")
                    {
                        await OpenUrlAsync(lastIptvPlaylist.Substring(4, lastIptvPlaylist.Length - 4), startPlayback);
                    }

                    // The saved filter is applied only when the open produced channels; the branch
                    // below covers the other cases.
                    if (Items.Any())
                    {
                        Filter = (Filters)Enum.Parse(typeof(Filters), Settings.Instance.Get("iptvPlaylistFilter", Filters.ShowAll.ToString()));
                        ItemsView.Refresh();
                    }

                    // The search for the last played channel runs off the UI thread; the first
                    // channel whose name equals the saved one is played, and Play is queued back
                    // on the UI thread through the dispatcher.
                    await Task.Run(() =>
                    {
                        var lastIptvPlaylistItem = Settings.Instance.Get("lastIptvPlaylistItem", "");
                        #region Continue playback of lastPlaylistItem
                        if (_mainWindow.IsVisible && Items.Any() && startPlayback && !string.IsNullOrWhiteSpace(lastIptvPlaylistItem))
                        {
                            foreach (var playlistItem in Items.ToArray())
                            {
                                if (playlistItem.Name.Equals(lastIptvPlaylistItem))
                                {
                                    Dispatcher.BeginInvoke(new Action(async () =>
                                    {
                                        await playlistItem.Play(false);
                                    }));
                                    break;
                                }
                            }
                        } 
                        #endregion
                    });
                }
            }

            if (isOpenedBeforeLoad || !Items.Any())
            {
                // The saved filter is applied on every path, with or without channels, before the
                // menu below reads it.
                Filter = (Filters)Enum.Parse(typeof(Filters), Settings.Instance.Get("iptvPlaylistFilter", Filters.ShowAll.ToString()));
                ItemsView.Refresh();
            }

            // The menu is built after Filter is set, so its check marks match the restored filter.
            CreateFilterButtonContextMenu();
            // Only the button's look is restored here; the grid itself is shown or hidden by the
            // toggle handler.
            if (Settings.Instance.Get("showIptvPlaylistGrid", "false") == "true")
            {
                ToggleIptvPlaylistGridButton.Foreground = Brushes.LightCoral;
                ToggleIptvPlaylistGridButton.ToolTip = Gettext.Lc._("Hide Playlist Grid");
            }
        }

        /// <summary>
        /// The updater reads the EPG sources in order into the open list's channels and shows a
        /// notice when it starts and when it ends; it returns early, without notices, when there
        /// are no channels or no sources.
        /// </summary>
        public async void RunEpgUpdater(CancellationTokenSource cancellationTokenSource)
        {
            // Only one update may run at a time. A newer one waits for the one before it, which
            // its starter has cancelled, to end; a cancelled token never starts one.
            while (EpgUpdaterIsRunning && cancellationTokenSource?.IsCancellationRequested == false)
            {
                await Task.Delay(500);
            }

            if (EpgUpdaterIsRunning || cancellationTokenSource == null || cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            EpgUpdaterIsRunning = true;
            // The start time is recorded before any work, so the daily restart counts from when
            // this run began.
            _lastIptvEpgUpdate = DateTime.Now;
            try
            {
                var playlistItems = _mainWindow.Playlist.IptvPlaylist.Items;
                if (!playlistItems.Any())
                {
                    EpgUpdaterIsRunning = false;
                    return;
                }

                // Sources are stored in one setting separated by " || "; empty parts are dropped.
                var epgSourcesString = Settings.Instance.Get("iptvEpgSources", "").Trim();
                var epgSources = epgSourcesString.Split(new string[] { " || " }, StringSplitOptions.RemoveEmptyEntries);
                var sourcesList = new List<string>(epgSources);

                // The list's own EPG source, when present and allowed by the setting, goes first,
                // so it is read before the sources the user configured.
                if (!string.IsNullOrWhiteSpace(EpgSource) && Settings.Instance.Get("useIptvPlaylistIncludedEpgSource", "true") == "true")
                {
                    sourcesList.Insert(0, EpgSource);
                }

                if (!sourcesList.Any())
                {
                    EpgUpdaterIsRunning = false;
                    return;
                }

                await _mainWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("Loading EPG for IPTV playlist"), MediaPlayer.Shared.Components.Notifier.Types.Information, 5000);
                }));

                // Guide data is cleared on all channels before any source is read, so each channel
                // ends up with only what this run finds.
                foreach (var item in Items.ToArray())
                {
                    item.IptvChannelProgrammes = null;
                }

                // Used as a set: a source that appears twice in the list, after trimming, is read
                // only once.
                var usedSources = new Dictionary<string, short>();
                foreach (var epgSource in sourcesList.ToArray())
                {
                    // Cancellation is checked between sources; the source being read is stopped
                    // through the token that ReadStreamAsync receives.
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }

                    var source = epgSource.Trim();

                    // Skip and continue
                    if (string.IsNullOrWhiteSpace(source))
                    {
                        continue;
                    }

                    if (usedSources.ContainsKey(source))
                    {
                        continue;
                    }

                    usedSources.Add(source, 1);

                    // The extension is the first two or three letters after the dot; for example
                    // ".gz" stays ".gz", ".xmltv" gives ".xml", and a source with no extension
                    // gets ".xml".
                    var match = Regex.Match(Path.GetExtension(source), @"(\.[a-z]{2,3})", RegexOptions.IgnoreCase);
                    var extension = match.Success ? match.Groups[1].Value.ToLower() : ".xml";

                    // The cache file is named from a hash of the source plus its extension, so the
                    // same source always maps to the same file in the EPG folder.
                    Uri cacheFile = Helpers.PathToUri(Path.Combine(FolderManager.IptvEpgFolder, Formatters.StringToHash(source) + extension));
                    if (cacheFile == null)
                    {
                        continue;
                    }

                    var localFileInfo = new FileInfo(cacheFile.OriginalString);

                    // The cache age limit is in days and parsed with the invariant culture; the
                    // default 0.25 is six hours.
                    double cacheExpireDays = double.Parse(Settings.Instance.Get("iptvChannelsEpgCacheExpireDays", "0.25"), CultureInfo.InvariantCulture);

                    try
                    {
                        // Download and save remote xml file if it doesnt exists or expired cache
                        if (!localFileInfo.Exists || localFileInfo.Length < 1 || localFileInfo.CreationTime.AddDays(cacheExpireDays) < DateTime.Now)
                        {
                            if (localFileInfo.Exists)
                            {
                                localFileInfo.Delete();
                            }

                            string tmpFile = cacheFile.OriginalString + ".tmp";
                            Uri uri = Helpers.PathToUri(source);
                            if (uri == null)
                            {
                                continue;
                            }

                            // The download goes to a ".tmp" file and is moved to the cache name
                            // only after it completes, so a broken download never looks like a
                            // valid cache file.
                            await Downloader.DownloadAsync(uri, tmpFile);

                            // Rename file after download complete (protection for prevent using of incompleted file)
                            if (File.Exists(tmpFile))
                            {
                                File.Move(tmpFile, cacheFile.OriginalString);
                            }
                        }
                    }
                    catch (Exception ex) { /* ignored */ }

                    // The file info is read again, because the download may have created or
                    // replaced the cache file.
                    localFileInfo = new FileInfo(cacheFile.OriginalString);
                    if (localFileInfo.Exists && localFileInfo.Length >= 1)
                    {
                        // The XMLTV reader is given this playlist, and what it reads is attached
                        // to this playlist's channels.
                        var xmlTv = new XmlTv(this);

                        if (extension == ".gz")
                        {
                            await xmlTv.OpenGzipFileTaskAsync(cacheFile.OriginalString);
                        }
                        else if (extension == ".zip")
                        {
                            // Zip sources are downloaded and cached but not read.
                            continue;
                        }
                        else
                        {
                            await xmlTv.OpenFileTaskAsync(cacheFile.OriginalString);
                        }

                        await xmlTv.ReadStreamAsync(cancellationTokenSource);
                    }
                }

                // Update UI and notify user
                await _mainWindow.Dispatcher.BeginInvoke((Action)delegate
                {
                    // The final notice tells the user whether the run finished or was cancelled by
                    // a newer run.
                    if (!cancellationTokenSource.IsCancellationRequested)
                    {
                        Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("EPG for IPTV playlist loaded"), Notifier.Types.Success, 5000);
                    }
                    else
                    {
                        Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("EPG load for IPTV playlist is cancelled"), Notifier.Types.Unsuccess, 10000);
                    }
                });
            }
            catch (Exception e)
            {
                Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("Unable to load EPG for IPTV playlist"), Notifier.Types.Unsuccess, 10000);
            }
            // The flag is cleared on every path out of the try, including a failure, so that a
            // waiting newer run can start.
            EpgUpdaterIsRunning = false;
            // A newer update's source, set while this one ran, is kept.
            if (EpgUpdaterCancellationTokenSource == cancellationTokenSource)
            {
                EpgUpdaterCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// The menu is built only once; each item's Name is the name of a Filters value, which
        /// MenuItem_Click parses back into a filter.
        /// </summary>
        private void CreateFilterButtonContextMenu()
        {
            if (FilterButton.ContextMenu != null)
            {
                return;
            }

            var menu = new ContextMenu();
            menu.Opened += ContextMenu_Opened;
            menu.Closed += ContextMenu_Closed;
            FilterButton.ContextMenu = menu;

            MenuItem item;

            item = new MenuItem
            {
                Header = Gettext.Lc._("Show All"),
                Name = Filters.ShowAll.ToString(),
                Tag = "FilterMenu",
                IsCheckable = true,
                IsChecked = Filter == Filters.ShowAll
            };
            item.Click += MenuItem_Click;
            menu.Items.Add(item);

            item = new MenuItem
            {
                Header = Gettext.Lc._("Show Playlist Favorites"),
                Name = Filters.ShowFavorites.ToString(),
                Tag = "FilterMenu",
                IsCheckable = true,
                IsChecked = Filter == Filters.ShowFavorites
            };
            item.Click += MenuItem_Click;
            menu.Items.Add(item);

            item = new MenuItem
            {
                Header = Gettext.Lc._("Show All Favorites"),
                Name = Filters.ShowFavoritesGlobal.ToString(),
                Tag = "FilterMenu",
                IsCheckable = true,
                IsChecked = Filter == Filters.ShowFavoritesGlobal
            };
            item.Click += MenuItem_Click;
            menu.Items.Add(item);

            item = new MenuItem
            {
                Header = Gettext.Lc._("Hide Playlist Blacklisted"),
                Name = Filters.HideBlacklisted.ToString(),
                Tag = "FilterMenu",
                IsCheckable = true,
                IsChecked = Filter == Filters.HideBlacklisted
            };
            item.Click += MenuItem_Click;
            menu.Items.Add(item);

            item = new MenuItem
            {
                Header = Gettext.Lc._("Hide All Blacklisted"),
                Name = Filters.HideBlacklistedGlobal.ToString(),
                Tag = "FilterMenu",
                IsCheckable = true,
                IsChecked = Filter == Filters.HideBlacklistedGlobal
            };
            item.Click += MenuItem_Click;
            menu.Items.Add(item);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The filter items behave like radio buttons: all items tagged "FilterMenu" are
            // unchecked, then only the clicked one is checked.
            if (!(sender is MenuItem item) || FilterButton.ContextMenu == null)
            {
                return;
            }

            foreach (var contextItem in FilterButton.ContextMenu.Items.OfType<MenuItem>().ToArray())
            {
                if (contextItem.Tag.ToString().Equals("FilterMenu"))
                {
                    contextItem.IsChecked = false;
                }
            }

            item.IsChecked = true;
            // The choice is saved under the same setting that the Loaded handler reads to restore
            // the filter.
            Settings.Instance.Set("iptvPlaylistFilter", item.Name);
            Filter = (Filters)Enum.Parse(typeof(Filters), item.Name);
            ItemsView.Refresh();
        }

        private void ToggleIptvPlaylistGridButton_Click(object sender, RoutedEventArgs e)
        {
            // The new visibility is the opposite of the saved setting; the setting is then stored
            // as lowercase "true" or "false" to match the string comparisons used elsewhere.
            _mainWindow.PlayerControl.IptvPlaylistGrid.Visibility = Settings.Instance.Get("showIptvPlaylistGrid", "false") == "true" ? Visibility.Collapsed : Visibility.Visible;
            Settings.Instance.Set("showIptvPlaylistGrid", _mainWindow.PlayerControl.IptvPlaylistGrid.IsVisible.ToString().ToLower());

            ToggleIptvPlaylistGridButton.Foreground = _mainWindow.PlayerControl.IptvPlaylistGrid.Visibility == Visibility.Visible ? Brushes.LightCoral : Brushes.Black;
            ToggleIptvPlaylistGridButton.ToolTip = (_mainWindow.PlayerControl.IptvPlaylistGrid.Visibility == Visibility.Visible ? Gettext.Lc._("Hide Playlist Grid") : Gettext.Lc._("Show Playlist Grid"));

            if (_mainWindow.PlayerControl.IptvPlaylistGrid.IsVisible)
            {
                // When the grid is shown, the overlay's state block time is set to now.
                _mainWindow.PlayerControl.MediaControlOverlay.StateBlockShowTime = DateTime.Now;
            }
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (FilterButton.ContextMenu != null)
            {
                // The menu is opened on a normal click, not only on a right click.
                FilterButton.ContextMenu.IsOpen = true;
            }
        }

        public async Task<bool> OpenFileAsync(string fileName, bool setSelected)
        {
            // The old channels are cleared before loading, so a failed load leaves an empty list.
            ItemsCollection.Clear();
            Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("Loading IPTV playlist from file"), Notifier.Types.Information, 5000);

            var openFileResult = false;
            var readStreamResult = false;
            try
            {
                // Playback is stopped only when the current item comes from an IPTV playlist,
                // because its channel will be gone after the load.
                if (_mainWindow.PlayerControl.CurrentPlayItem != null && _mainWindow.PlayerControl.CurrentPlayItem.Playlist.GetType() == typeof(Win.Controls.IptvPlaylist))
                {
                    await _mainWindow.PlayerControl.CurrentPlayItem?.Stop(false);
                    _mainWindow.PlayerControl.CurrentPlayItem = null;
                }

                // The M3U parser adds the channels it reads to this playlist; an exception leaves
                // both results false, and the failure notice is shown.
                var playlist = new M3U(this);
                openFileResult = await playlist.OpenFileTaskAsync(fileName);
                readStreamResult = await playlist.ReadStreamAsync();
            }
            catch (Exception e) { /* ignored */ }

            // Uri is cleared first and set again only when channels were loaded, so a failed or
            // empty load does not keep the old source.
            Uri = null;
            if (!openFileResult || !readStreamResult)
            {
                Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("Unable to load IPTV playlist from file"), Notifier.Types.Unsuccess, 10000);
            }
            else if (!ItemsCollection.Any())
            {
                Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("Loaded IPTV playlist is empty. Only M3U and M3U8 formats are supported"), Notifier.Types.Unsuccess, 10000);
            }
            else
            {
                Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("IPTV playlist loaded"), Notifier.Types.Success, 5000);
                Uri = new Uri(fileName);
                if (setSelected)
                {
                    try
                    {
                        MainWindow.Playlist.Iptv.IsSelected = true;
                    }
                    catch (Exception e) { /* ignored */ }
                }
                // The "file_" prefix tells the Loaded handler to call OpenFileAsync again on the
                // next start.
                Settings.Instance.Set("lastIptvPlaylist", "file_" + fileName);
                MediaLogger.Instance.Add("iptv-file", fileName);

                // Before the control has loaded, the open event is not raised here; the first
                // Loaded event raises it instead.
                if (IsLoaded)
                {
                    OnIptvPlaylistOpened();
                }
            }

            return true;
        }

        public async Task<bool> OpenUrlAsync(string url, bool setSelected)
        {
            // An empty or blank URL returns false at once, without clearing the current list.
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            ItemsCollection.Clear();
            Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("Loading IPTV playlist from url"), Notifier.Types.Information, 5000);

            var openUrlResult = false;
            var readStreamResult = false;
            try
            {
                if (_mainWindow.PlayerControl.CurrentPlayItem != null && _mainWindow.PlayerControl.CurrentPlayItem.Playlist.GetType() == typeof(Win.Controls.IptvPlaylist))
                {
                    await _mainWindow.PlayerControl.CurrentPlayItem?.Stop(false);
                    _mainWindow.PlayerControl.CurrentPlayItem = null;
                }

                // The URL load follows the same steps as OpenFileAsync, but the parser reads the
                // list from the URL.
                var playlist = new M3U(this);
                openUrlResult = await playlist.OpenUrlTaskAsync(url);
                readStreamResult = await playlist.ReadStreamAsync();
            }
            catch (Exception e) { /* ignored */ }
            Uri = null;
            if (!openUrlResult || !readStreamResult)
            {
                Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("Unable to load IPTV playlist from url"), Notifier.Types.Unsuccess, 10000);
            }
            else if (!ItemsCollection.Any())
            {
                Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("Loaded IPTV playlist is empty. Only M3U and M3U8 formats are supported"), Notifier.Types.Unsuccess, 10000);
            }
            else
            {
                Notifier.Instance.Show("NotifierBlock", Gettext.Lc._("IPTV playlist loaded"), Notifier.Types.Success, 5000);
                Uri = new Uri(url);
                if (setSelected)
                {
                    try
                    {
                        MainWindow.Playlist.Iptv.IsSelected = true;
                    }
                    catch (Exception e) { /* ignored */ }
                }
                // The "url_" prefix tells the Loaded handler to call OpenUrlAsync again on the
                // next start.
                Settings.Instance.Set("lastIptvPlaylist", "url_" + url);
                MediaLogger.Instance.Add("iptv-url", url);

                if (IsLoaded)
                {
                    OnIptvPlaylistOpened();
                }
            }

            return true;
        }

        private void PlaylistTable_OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.Item is PlaylistItem playlistItem)
            {
                // Rows are numbered from 1, taken from the row's position in the table each time a
                // row is loaded.
                playlistItem.Index = e.Row.GetIndex() + 1;
            }
        }

        private void Expander_OnCollapsed(object sender, RoutedEventArgs e)
        {
            if (sender is Expander expander)
            {
                // Each category's open state is stored under a hash of "iptvCategory_" plus the
                // expander's Tag, so it is kept across lists and restarts.
                TrueFalse.Instance.Set(Formatters.StringToHash("iptvCategory_" + expander.Tag), expander.IsExpanded);
            }
        }

        private void Expander_OnExpanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander expander)
            {
                TrueFalse.Instance.Set(Formatters.StringToHash("iptvCategory_" + expander.Tag), expander.IsExpanded);
            }
        }

        private void Expander_OnInitialized(object sender, EventArgs e)
        {
            if (sender is Expander expander)
            {
                // A category with no saved state starts expanded.
                expander.IsExpanded = TrueFalse.Instance.Get(Formatters.StringToHash("iptvCategory_" + expander.Tag), true);
            }
        }

        /// <summary>
        /// Raises the event that starts the EPG updater; OpenFileAsync, OpenUrlAsync and the first
        /// Loaded event call it.
        /// </summary>
        public void OnIptvPlaylistOpened()
        {
            IptvPlaylistOpened?.Invoke(this, new IptvPlaylistOpenedEventArgs());
        }
    }
}
