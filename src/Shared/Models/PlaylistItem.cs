/*
 * Models one playlist entry (a file, URL or torrent) for WPF views, raising change notifications
 * through SetProperty and exposing context-menu commands whose CanExecute checks read Lists and
 * the owning playlist's table selection. Play and Stop coordinate with the main window's
 * PlayerControl: Play stops any other current item, makes this one current, loads its Uri into the
 * media player, and then either plays at once or hands torrents to TorrentPlayAsync.
 * TorrentPlayAsync buffers pieces and probes the duration before it starts playback. Restart and
 * PlayNext are built from Play and Stop. The torrent helpers map byte offsets onto the piece
 * bounds in TorrentPiecesMap and set piece deadlines on the torrent handle.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Drawing;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Shared.Components.RangeTree;
using MediaPlayer.Shared.Components.Services;
using MediaPlayer.Win;
using MediaPlayer.Win.Annotations;
using MediaPlayer.Win.Controls;
using MediaPlayer.Win.Controls.Dialogs;
using MediaInfo.DotNetWrapper;
using MediaInfo.DotNetWrapper.Enumerations;
using ltnet;
using RangeTree;
using Vlc.DotNet.Core;
using Application = System.Windows.Application;
using DataGrid = System.Windows.Controls.DataGrid;
using Timer = System.Timers.Timer;
using Visibility = System.Windows.Visibility;

#endregion

namespace MediaPlayer.Shared.Models
{
    // ReSharper disable once InconsistentNaming
    public class PlaylistItem : INotifyPropertyChanged
    {
        #region Enums

        /// <summary>
        /// Playback states stored in State; Restart only acts when the saved state is Playing,
        /// Buffering, Paused or Ended.
        /// </summary>
        public enum States
        {
            Buffering,
            Playing,
            Paused,
            Stopped,
            Ended,
            Error
        }

        /// <summary>
        /// Torrent sends Play down the buffered TorrentPlayAsync path, enables
        /// RemoveSelectedTorrentsCommand and is the only type for which the piece helpers return
        /// real answers.
        /// </summary>
        public enum Types
        {
            File,
            Url,
            Torrent
        }

        #endregion

        /// <summary>
        /// Resolved once, when the item is constructed; casting a null MainWindow yields null here,
        /// so items created before the main window exists hold null.
        /// </summary>
        private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;

        public ICommand AddToBlacklistCommand { get; set; }

        public ICommand AddToFavoritesCommand { get; set; }

        public ICommand ChannelEpgCommand { get; set; }

        public ICommand ClearPlaylistCommand { get; set; }

        public ICommand PlayCommand { get; set; }

        public ICommand RemoveFromBlacklistCommand { get; set; }

        public ICommand RemoveFromFavoritesCommand { get; set; }

        public ICommand RemoveFromGlobalBlacklistCommand { get; set; }

        public ICommand RemoveFromGlobalFavoritesCommand { get; set; }

        public ICommand RemoveSelectedCommand { get; set; }

        public ICommand RemoveSelectedTorrentsCommand { get; set; }

        public ICommand ShowInformationCommand { get; set; }

        #region Public Properties

        /// <summary>
        /// Progress reads its fraction from this object and scales it to a percentage.
        /// </summary>
        public TorrentStat TorrentStat { get; } = new TorrentStat();

        #endregion

        #region Constructors

        /// <summary>
        /// Wires every command to a handler on this item; the CanExecute lambdas dereference
        /// Playlist and Playlist.Table, so Playlist must be set before a view queries them.
        /// </summary>
        public PlaylistItem()
        {
            // Enabled while IsPlaying is false or null, so a playing item can't be started again
            // from its row.
            PlayCommand = new SimpleCommand
            {
                ExecuteDelegate = async () =>
                {
                    await Play();
                },
                CanExecuteDelegate = () => IsPlaying != true
            };

            ShowInformationCommand = new SimpleCommand
            {
                ExecuteDelegate = ShowInformationCommand_Executed,
                CanExecuteDelegate = () => true
            };

            ChannelEpgCommand = new SimpleCommand
            {
                ExecuteDelegate = ChannelEpgCommand_Executed,
                CanExecuteDelegate = () => true
            };

            // Enabled when the item is not yet a favorite for this playlist (matched by name,
            // UriHash and playlist type name), or when several rows are selected, because the
            // handler acts on the whole selection.
            AddToFavoritesCommand = new SimpleCommand
            {
                ExecuteDelegate = AddToFavoritesCommand_Executed,
                CanExecuteDelegate = () => !Lists.Instance.CheckEntry(Name, "favorites", Playlist.UriHash, Playlist.GetType().Name) || Playlist.Table.SelectedItems.Count > 1
            };

            RemoveFromFavoritesCommand = new SimpleCommand
            {
                ExecuteDelegate = RemoveFromFavoritesCommand_Executed,
                CanExecuteDelegate = () => Lists.Instance.CheckEntry(Name, "favorites", Playlist.UriHash, Playlist.GetType().Name) || Playlist.Table.SelectedItems.Count > 1
            };

            // The global variants match by name and playlist type only, without the playlist's
            // UriHash.
            RemoveFromGlobalFavoritesCommand = new SimpleCommand
            {
                ExecuteDelegate = RemoveFromGlobalFavoritesCommand_Executed,
                CanExecuteDelegate = () => Lists.Instance.CheckEntryGlobal(Name, "favorites", Playlist.GetType().Name) || Playlist.Table.SelectedItems.Count > 1
            };

            AddToBlacklistCommand = new SimpleCommand
            {
                ExecuteDelegate = AddToBlacklistCommand_Executed,
                CanExecuteDelegate = () => !Lists.Instance.CheckEntry(Name, "blacklist", Playlist.UriHash, Playlist.GetType().Name) || Playlist.Table.SelectedItems.Count > 1
            };

            RemoveFromBlacklistCommand = new SimpleCommand
            {
                ExecuteDelegate = RemoveFromBlacklistCommand_Executed,
                CanExecuteDelegate = () => Lists.Instance.CheckEntry(Name, "blacklist", Playlist.UriHash, Playlist.GetType().Name) || Playlist.Table.SelectedItems.Count > 1
            };

            RemoveFromGlobalBlacklistCommand = new SimpleCommand
            {
                ExecuteDelegate = RemoveFromGlobalBlacklistCommand_Executed,
                CanExecuteDelegate = () => Lists.Instance.CheckEntryGlobal(Name, "blacklist", Playlist.GetType().Name) || Playlist.Table.SelectedItems.Count > 1
            };

            RemoveSelectedCommand = new SimpleCommand
            {
                ExecuteDelegate = RemoveSelectedCommand_Executed,
                CanExecuteDelegate = () => Playlist.Table.SelectedItems.Count > 0
            };

            // Needs a selection and requires this row to be a torrent.
            RemoveSelectedTorrentsCommand = new SimpleCommand
            {
                ExecuteDelegate = RemoveSelectedTorrentsCommand_Executed,
                CanExecuteDelegate = () => Playlist.Table.SelectedItems.Count > 0 && Type == Types.Torrent
            };

            ClearPlaylistCommand = new SimpleCommand
            {
                ExecuteDelegate = ClearPlaylistCommand_Executed,
                CanExecuteDelegate = () => Playlist.Items.Count > 0
            };

            // Each DurationChanged raised by OnDurationChanged is passed on to the main window.
            DurationChanged += PlaylistItem_DurationChanged;
        }

        #endregion

        #region Public Properties

        private int _index;

        /// <summary>
        /// One-based row number, cached once it is positive; it is not recomputed when items move,
        /// which is why RemoveSelectedCommand_Executed rewrites it for IPTV playlists.
        /// </summary>
        public int Index
        {
            get
            {
                if (_index <= 0)
                {
                    // Example: the third item gives IndexOf 2, so Index becomes 3; an item not in
                    // the list gives -1 + 1 = 0 and is looked up again on the next read.
                    _index = Playlist.Items.IndexOf(this) + 1;
                }

                return _index;
            }
            set => SetProperty(ref _index, value);
        }

        private string _name;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private string _file;

        public string File
        {
            get => _file;
            set => SetProperty(ref _file, value);
        }

        private Uri _uri;

        public Uri Uri
        {
            get => _uri;
            set => SetProperty(ref _uri, value);
        }

        private long _duration;

        public long Duration
        {
            get => _duration;
            set
            {
                // DurationToString is derived from _duration, so its binding is notified as well.
                SetProperty(ref _duration, value);
                OnPropertyChanged(nameof(DurationToString));
            }
        }

        public string DurationToString => Formatters.LongToTime(_duration);

        private string _category;

        public string Category
        {
            get => _category;
            // The explicit name equals what CallerMemberName would supply.
            set => SetProperty(ref _category, value, "Category");
        }

        private Uri _logo;

        public Uri Logo
        {
            get => _logo;
            set => SetProperty(ref _logo, value);
        }

        private BitmapImage _logoImage;

        public BitmapImage LogoImage
        {
            // The first read builds a placeholder from the name and starts an asynchronous lookup
            // of Logo; the lookup's result later goes through the setter, so bindings refresh when
            // the real image arrives.
            get
            {
                if (_logoImage != null)
                {
                    return _logoImage;
                }

                var placeholderLogo = ChannelLogo.Instance.Create(_name);

                // When no placeholder can be built, _logoImage stays null, so every later read
                // starts another lookup until one succeeds.
                _logoImage = placeholderLogo != null ? ChannelLogo.Instance.GetImage(placeholderLogo) : null;

                GetLogoImage(_logo);

                return _logoImage;
            }
            set => SetProperty(ref _logoImage, value);
        }

        /// <summary>
        /// Runs fire-and-forget from the getter; a null result leaves the placeholder in place.
        /// </summary>
        private async void GetLogoImage(Uri logo)
        {
            var cachedLogo = await ChannelLogo.Instance.GetFromUri(logo);

            if (cachedLogo != null)
            {
                LogoImage = ChannelLogo.Instance.GetImage(cachedLogo);
            }
        }

        #region Non-persistent properties

        private PlaylistBase _playlist;

        public PlaylistBase Playlist
        {
            get => _playlist;
            set => SetProperty(ref _playlist, value);
        }

        /// <summary>
        /// Tri-state: Play sets true, Stop sets false but leaves a null value untouched, and
        /// PlayCommand treats null as not playing.
        /// </summary>
        private bool? _isPlaying = false;
        public bool? IsPlaying
        {
            get => _isPlaying;
            set => SetProperty(ref _isPlaying, value);
        }

        private Types _type;

        public Types Type
        {
            get => _type;
            set => SetProperty(ref _type, value, "Type");
        }

        private States _state;

        public States State
        {
            get => _state;
            set
            {
                // The SetProperty result is ignored, so torrent items notify TorrentStreamService
                // on every assignment, even when the state is unchanged.
                SetProperty(ref _state, value);

                if (Type == Types.Torrent)
                {
                    TorrentStreamService.Instance.OnPlaylistItemStateChanged(Uri, State);
                }
            }
        }

        private short _bufferPercent;

        public short BufferPercent
        {
            get => _bufferPercent;
            set => SetProperty(ref _bufferPercent, value);
        }

        /// <summary>
        /// Zero until a handle exists; otherwise the fraction is scaled and truncated, so 0.375
        /// gives 37. No change notification is raised for this value here.
        /// </summary>
        public short Progress => TorrentHandle == null ? (short)0 : (short)(TorrentStat.Progress * 100f);

        /// <summary>
        /// Read throughout as [first piece, last piece] of this item's file within the torrent; the
        /// piece helpers clamp to these bounds.
        /// </summary>
        private int[] _torrentPiecesMap;

        public int[] TorrentPiecesMap
        {
            get => _torrentPiecesMap;
            set => SetProperty(ref _torrentPiecesMap, value);
        }

        private torrent_handle _torrentHandle;

        public torrent_handle TorrentHandle
        {
            get => _torrentHandle;
            set => SetProperty(ref _torrentHandle, value);
        }

        /// <summary>
        /// Created for each non-restart torrent play and shared by HandleDownload, StopDownload and
        /// the 2-second waits in TorrentPlayAsync, so cancelling it also ends the buffering loop.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Counts the torrent plays, so a wait left from an earlier play sees that it is stale.
        /// </summary>
        private int _torrentPlayCount;

        #endregion

        #region IPTV current channel EPG

        private string _iptvTvgId;

        public string IptvTvgId
        {
            get => _iptvTvgId;
            set => SetProperty(ref _iptvTvgId, value);
        }

        private string _iptvTvgName;

        public string IptvTvgName
        {
            get => _iptvTvgName;
            set => SetProperty(ref _iptvTvgName, value);
        }

        /// <summary>
        /// The channel's programmes, held in a range tree keyed by long values.
        /// </summary>
        private RangeTree<long, XmlTvRangeItem> _iptvChannelProgrammes;

        public RangeTree<long, XmlTvRangeItem> IptvChannelProgrammes
        {
            get => _iptvChannelProgrammes;
            set => SetProperty(ref _iptvChannelProgrammes, value);
        }

        private string _iptvChannelCurrentProgrammeTitle;

        public string IptvChannelCurrentProgrammeTitle
        {
            get => _iptvChannelCurrentProgrammeTitle;
            set => SetProperty(ref _iptvChannelCurrentProgrammeTitle, value);
        }

        private double _iptvChannelCurrentProgrammePercent;

        public double IptvChannelCurrentProgrammePercent
        {
            get => _iptvChannelCurrentProgrammePercent;
            set => SetProperty(ref _iptvChannelCurrentProgrammePercent, value);
        }

        #endregion

        #endregion

        #region Equals, getHashCode

        /// <summary>
        /// Identity is Name plus Uri, so equal entries in different playlist objects compare equal;
        /// Play and the removal handlers use this to recognise the current item.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is PlaylistItem other))
            {
                return false;
            }

            return Name == other.Name && Uri == other.Uri;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked lets the sum wrap instead of throwing on overflow.
                return Name.GetHashCode() + Uri.GetHashCode();
            }
        }

        #endregion

        #region Event Handlers

        public event EventHandler<DurationChangedEventArgs> DurationChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the new value equals the stored one, so only real
        /// changes reach bindings.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;

            OnPropertyChanged(propertyName);

            return true;
        }

        #endregion

        #region Play

        /// <summary>
        ///     Play item
        /// </summary>
        /// <param name="isRestart"></param>
        public async Task<bool> Play(bool isRestart = false)
        {
            // Returns false when this item is already the current one and playing.
            if (Equals(_mainWindow.PlayerControl.CurrentPlayItem) && _mainWindow.PlayerControl.CurrentPlayItem.IsPlaying == true)
            {
                return false;
            }

            // A different current item is stopped first and then remembered as PreviousPlayItem.
            if (_mainWindow.PlayerControl.CurrentPlayItem != null && !Equals(_mainWindow.PlayerControl.CurrentPlayItem))
            {
                await _mainWindow.PlayerControl.CurrentPlayItem.Stop();

                _mainWindow.PlayerControl.PreviousPlayItem = _mainWindow.PlayerControl.CurrentPlayItem;
            }

            if (!Equals(_mainWindow.PlayerControl.CurrentPlayItem))
            {
                // Handlers of OnCurrentPlayItemChanged see this item as CurrentPlayItem when they
                // run.
                _mainWindow.PlayerControl.CurrentPlayItem = this;
                _mainWindow.PlayerControl.OnCurrentPlayItemChanged(this);
            }

            // The player is started before VlcControl and MediaPlayer are checked; if either is
            // null, Play returns false with CurrentPlayItem already switched to this item.
            _mainWindow.PlayerControl.StartPlayer();

            if (_mainWindow.PlayerControl.VlcControl == null || _mainWindow.MediaPlayer == null)
            {
                return false;
            }

            // The media is set before IsPlaying becomes true; torrent playback starts from this
            // same Uri once buffering allows it.
            _mainWindow.MediaPlayer.SetMedia(Uri);

            IsPlaying = true;

            if (Type == Types.Torrent)
            {
                // Not awaited: Play returns true while buffering goes on in the background.
                TorrentPlayAsync(isRestart);
            }
            else
            {
                try
                {
                    _mainWindow.MediaPlayer.Play();
                }
                catch (Exception)
                {
                    // A failed Play call stops the item but still lets the IPTV bookkeeping below
                    // run.
                    await Stop();
                }

                if (Playlist.GetType() == typeof(IptvPlaylist))
                {
                    Settings.Instance.Set("lastIptvPlaylistItemState", "playing");
                    Settings.Instance.Set("lastIptvPlaylistItem", Name);

                    if (Settings.Instance.Get("enableIptvChannelsLog", "true") == "true")
                    {
                        // The setting is a comma-separated list; for example "News, Kids" splits
                        // into "news" and " kids", and the trimmed "kids" matches a Category of
                        // "Kids" without regard to case.
                        var categories = Settings.Instance.Get("iptvChannelsLogIgnoredCategories", "").ToLower().Split(',');
                        var isIgnoredCategory = false;

                        foreach (var category in categories)
                        {
                            if (string.Equals(category.Trim(), Category, StringComparison.InvariantCultureIgnoreCase))
                            {

                                isIgnoredCategory = true;

                                break;
                            }
                        }

                        if (!isIgnoredCategory)
                        {
                            // Only channels outside the ignored categories are written to the
                            // channel log.
                            MediaLogger.Instance.Add("iptv-channel", Name);
                        }
                    }
                }
            }

            return true;
        }

        public async void TorrentPlayAsync(bool isRestart = false)
        {
            // A wait still running from the play before a restart ends at its next pass.
            var torrentPlay = ++_torrentPlayCount;

            #region Handle download

            // A restart skips HandleDownload because Stop(true) skips StopDownload, so the
            // download from the first Play is still running. It keeps that play's source, which
            // the next Stop then cancels; every other play gets a fresh one.
            if (!isRestart)
            {
                _cancellationTokenSource = new CancellationTokenSource();
                TorrentService.Instance.HandleDownload(TorrentHandle, TorrentPiecesMap, Name, _cancellationTokenSource);
            }

            #endregion

            // Setting State here also notifies TorrentStreamService, since this is a torrent item.
            State = States.Buffering;

            #region Wait duration, until torrent is downloaded

            using (var mediaInfo = new MediaInfo.DotNetWrapper.MediaInfo())
            {
                // Loops while this play is still current and playing, and either not cancelled or
                // the torrent has finished, until the duration is known, the file's last two
                // pieces are present and the first 50 MB are present. Short-circuiting means no
                // piece deadlines are set and BufferPercent isn't updated while Duration is still
                // unknown.
                while (IsPlaying == true && torrentPlay == _torrentPlayCount && (TorrentHandle.status().is_finished || !_cancellationTokenSource.IsCancellationRequested) && (Duration <= 0 || !IsTorrentPiecesRangeDownloaded(TorrentPiecesMap[1] - 1, TorrentPiecesMap[1], true) || !IsTorrentPiecesRangeDownloaded(0, 52428800))) // 50 MB = 52428800 bytes
                {
                    try
                    {
                        // The duration is probed from the partly downloaded file on disk with
                        // MediaInfo, once the file exists.
                        if (System.IO.File.Exists(File) && Duration <= 0)
                        {
                            mediaInfo.Open(File);

                            var duration = mediaInfo.Get(StreamKind.Video, 0, "Duration", InfoKind.Text, InfoKind.Name);

                            if (!string.IsNullOrWhiteSpace(duration))
                            {
                                // The text value is parsed as a double and truncated; a value that
                                // fails to parse throws, which ends the loop through the catch
                                // below.
                                var durationLong = (long) Convert.ToDouble(duration);

                                if (durationLong > 0)
                                {
                                    Duration = durationLong;
                                    // The file is closed only after a positive duration is read,
                                    // so earlier passes open it again on the next try.
                                    mediaInfo.Close();
                                }
                            }
                        }

                        // Cancelling the token source makes this delay throw, and the catch turns
                        // that into a break.
                        await Task.Delay(2000, _cancellationTokenSource.Token);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }

            #endregion

            // A stale wait leaves the item to the play that replaced it.
            if (torrentPlay != _torrentPlayCount)
            {
                return;
            }

            // Playback begins only when the loop ended with the item still playing, not cancelled
            // (or the torrent finished), and with a known duration.
            if (IsPlaying == true && (TorrentHandle.status().is_finished || !_cancellationTokenSource.IsCancellationRequested) && Duration > 0)
            {
                // Raised before Play so the main window has the duration when playback starts.
                OnDurationChanged();

                try
                {
                    _mainWindow.MediaPlayer.Play();
                }
                catch (Exception)
                {
                    if (IsPlaying == true)
                    {
                        await Stop();
                    }
                }
            }

            // Buffering that ended without a duration stops the item instead of leaving it in
            // Buffering.
            if (IsPlaying == true && Duration <= 0)
            {
                await Stop();
            }
        }

        #endregion

        #region Stop

        /// <summary>
        ///     Stop item
        /// </summary>
        /// <param name="isRestart"></param>
        public async Task<bool> Stop(bool isRestart = false)
        {
            // A null IsPlaying stays null; Play is what sets it to true.
            if (IsPlaying != null)
            {
                IsPlaying = false;
            }

            try
            {
                // A restart keeps the torrent download running; IPTV items record the stopped
                // state for the next session.
                if (Playlist.GetType() == typeof(TorrentPlaylist) && !isRestart)
                {
                    TorrentService.Instance.StopDownload(TorrentHandle, TorrentPiecesMap, Name, _cancellationTokenSource);
                }
                else if (Playlist.GetType() == typeof(IptvPlaylist))
                {
                    Settings.Instance.Set("lastIptvPlaylistItemState", "stopped");
                }

                // Any exception from the steps above, including this call, is swallowed, and Stop
                // still reports success.
                _mainWindow.PlayerControl.StopPlayer();
            }
            catch (Exception)
            {
                // ignored
            }

            // Completes synchronously; the Task return lets callers await Stop alongside Play.
            return await Task.FromResult(true);
        }

        #endregion

        #region Restart

        /// <summary>
        ///     Restart item
        /// </summary>
        public async void Restart()
        {
            // The state before the restart is saved so a paused item can be paused again
            // afterwards.
            var state = State;

            if (state != States.Playing && state != States.Buffering && state != States.Paused && state != States.Ended)
            {
                return;
            }

            // The position is read before Stop, since stopping the player may reset it.
            var time = _mainWindow.MediaPlayer.Time;

            // Passing true keeps the torrent download and its token source alive across the
            // restart.
            await Stop(true);
            await Play(true);

            // Polls every 100 ms until playback reaches Playing or the item is stopped elsewhere.
            while (IsPlaying == true && State != States.Playing)
            {
                try
                {
                    await Task.Delay(100);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            if (IsPlaying != true)
            {
                return;
            }

            if (State == States.Playing && Playlist.GetType() != typeof(IptvPlaylist))
            {
                // Seeks one second past the saved position, so 60000 becomes 61000 in
                // MediaPlayer.Time units; IPTV streams are skipped.
                _mainWindow.MediaPlayer.Time = time + 1000;

                try
                {
                    // Gives the seek time to take effect before any pause.
                    await Task.Delay(500);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // Restores a pause that was in effect before the restart.
            if (State == States.Playing && state == States.Paused)
            {
                _mainWindow.MediaPlayer.Pause();
            }
        }

        #endregion

        #region PlayNext

        /// <summary>
        /// Chooses and plays the next item from the loop mode, shuffle and direction; byButton
        /// makes a manual press wrap around like LoopTypes.All.
        /// </summary>
        public async void PlayNext(PlayerControl.LoopTypes loop, bool shuffle, bool byButton = false, bool previous = false)
        {
            // Does nothing when this item is no longer in its playlist.
            var currentPlayIndex = Playlist.Items.IndexOf(this);

            if (currentPlayIndex == -1)
            {
                return;
            }

            var nextIndex = previous ? currentPlayIndex - 1 : currentPlayIndex + 1;
            var lastIndex = Playlist.Items.Count - 1;

            // Single loop, or a button press on a one-item list, replays this item.
            if (loop == PlayerControl.LoopTypes.Single || (Playlist.Items.Count == 1 & byButton))
            {
                await Play();
            }
            else if (shuffle && Playlist.Items.Count > 1)
            {
                var random = new Random();
                // The upper bound of Random.Next is exclusive, so any index from 0 to lastIndex
                // can be drawn.
                var nextShuffleIndex = random.Next(0, lastIndex + 1);

                // Draws again while the pick equals this item's index; Count > 1 above means
                // another index exists.
                while (_mainWindow.PlayerControl.CurrentPlayItem != null && currentPlayIndex == nextShuffleIndex)
                {
                    nextShuffleIndex = random.Next(0, lastIndex + 1);
                }

                await Playlist.Items[nextShuffleIndex].Play();
            }
            else if (loop == PlayerControl.LoopTypes.All | byButton)
            {
                if (nextIndex >= Playlist.Items.Count)
                {
                    await Playlist.Items[0].Play();
                }
                else if (nextIndex <= -1)
                {
                    await Playlist.Items[lastIndex].Play();
                }
                else
                {
                    await Playlist.Items[nextIndex].Play();
                }
            }
            else if (nextIndex > -1 && nextIndex < Playlist.Items.Count)
            {
                await Playlist.Items[nextIndex].Play();
            }
        }

        #endregion


        #region IsFilled


        /// <summary>
        ///     Is the item fully filled with metadata
        /// </summary>
        /// <returns></returns>
        public bool IsFilled()
        {
            // Filled means a name, a file path and a Uri are all present, plus a torrent handle
            // for torrent items.
            var isFilled = !string.IsNullOrWhiteSpace(Name);

            if (string.IsNullOrWhiteSpace(File))
            {
                isFilled = false;
            }

            if (Uri == null)
            {
                isFilled = false;
            }

            if (Type == Types.Torrent && TorrentHandle == null)
            {
                isFilled = false;
            }

            return isFilled;
        }

        #endregion

        #region Torrent helpers

        /// <summary>
        ///     Find torrent piece by byte
        /// </summary>
        /// <param name="startByte"></param>
        /// <returns></returns>
        public int FindTorrentPieceByByte(long startByte)
        {
            // Returns -1 for non-torrent items; negative offsets are treated as 0.
            if (Type != Types.Torrent)
            {
                return -1;
            }

            if (startByte < 0)
            {
                startByte = 0;
            }

            // Offsets are relative to the file's first piece; with bounds [10, 40] and 262144-byte
            // pieces, byte 1000000 gives floor(3.81) = 3, so piece 13.
            var startPiece = TorrentPiecesMap[0] + (int)Math.Floor((double)startByte / TorrentHandle.torrent_file().piece_length());

            if (startPiece < TorrentPiecesMap[0])
            {
                startPiece = TorrentPiecesMap[0];
            }

            // Offsets past the file end resolve to its last piece.
            if (startPiece > TorrentPiecesMap[1])
            {
                startPiece = TorrentPiecesMap[1];
            }

            return startPiece;
        }


        /// <summary>
        ///     Check is torrent piece is downloaded
        /// </summary>
        /// <param name="pieceIndex"></param>
        /// <returns></returns>
        public bool? IsTorrentPieceDownloaded(int pieceIndex)
        {
            // Null means not a torrent; indices outside the file's bounds are clamped, so they ask
            // about the nearest boundary piece.
            if (Type != Types.Torrent)
            {
                return null;
            }

            if (pieceIndex < TorrentPiecesMap[0])
            {
                pieceIndex = TorrentPiecesMap[0];
            }

            if (pieceIndex > TorrentPiecesMap[1])
            {
                pieceIndex = TorrentPiecesMap[1];
            }

            return TorrentHandle.have_piece(pieceIndex);
        }


        /// <summary>
        ///     Check is torrent piece is downloaded
        /// </summary>
        /// <param name="startByte"></param>
        /// <returns></returns>
        public bool? IsTorrentPieceDownloaded(long startByte)
        {
            // For non-torrent items the lookup yields -1 and this returns null.
            return IsTorrentPieceDownloaded(FindTorrentPieceByByte(startByte));
        }

        /// <summary>
        ///     Priorize download of torrent pieces in requested range
        /// </summary>
        /// <param name="lower"></param>
        /// <param name="upper"></param>
        /// <param name="isPieces"></param>
        /// <returns></returns>
        public bool IsTorrentPiecesRangeDownloaded(long lower, long upper, bool isPieces = false)
        {
            // With isPieces the bounds are used as piece indices, otherwise they are byte offsets
            // mapped through FindTorrentPieceByByte.
            var startPiece = isPieces ? (int)lower : FindTorrentPieceByByte(lower);
            var endPiece = isPieces ? (int)upper : FindTorrentPieceByByte(upper);

            // Clearing first means only the most recently requested range keeps priority.
            TorrentHandle.clear_piece_deadlines();

            var count = endPiece - startPiece + 1;
            var downloaded = 0;

            for (var i = startPiece; i <= endPiece; i++)
            {
                TorrentHandle.set_piece_deadline(i, 1);

                var isDownloaded = IsTorrentPieceDownloaded(i);

                if (isDownloaded == true)
                {
                    downloaded++;
                }
            }

            if (!isPieces)
            {
                // Only byte ranges update BufferPercent; for example, 10 of 13 pieces gives
                // round(76.92) = 77.
                BufferPercent = (short)Math.Round((downloaded * 100.00) / count, 0);
            }

            if (count != downloaded)
            {
                return false;
            }

            // A complete range also prioritises up to the next 1000 pieces as read-ahead, capped
            // at the file's last piece; with endPiece 25 and a last piece of 40, that is pieces 26
            // to 40.
            var nextEndPiece = endPiece + 1000 > TorrentPiecesMap[1] ? TorrentPiecesMap[1] : endPiece + 1000;

            for (var i = endPiece + 1; i <= nextEndPiece; i++)
            {
                TorrentHandle.set_piece_deadline(i, 1);
            }

            return true;
        }

        #endregion

        #region Event handlers

        private void PlaylistItem_DurationChanged(object sender, DurationChangedEventArgs e)
        {
            _mainWindow.PlaylistItem_DurationChanged(e.Duration);
        }

        private void ShowInformationCommand_Executed()
        {
            // Media details are passed only when VlcControl exists and the player has media
            // loaded; otherwise the dialog gets null.
            var media = _mainWindow.PlayerControl.VlcControl == null || _mainWindow.MediaPlayer?.GetMedia() == null ? null : _mainWindow.MediaPlayer?.GetMedia();

            _mainWindow.ShowDialog(new ShowMediaInfo(this, media), Lc._("Media Info"));
            _mainWindow.OnContextMenuStatusChanged(false);
        }

        private void ChannelEpgCommand_Executed()
        {
            // Toggles the EPG panel, binding it to this item each time it is shown.
            if (_mainWindow.PlayerControl.IptvChannelEpg.IsVisible)
            {
                _mainWindow.PlayerControl.IptvChannelEpg.Visibility = Visibility.Hidden;
            }
            else
            {
                _mainWindow.PlayerControl.IptvChannelEpg.PlaylistItem = this;
                _mainWindow.PlayerControl.IptvChannelEpg.Visibility = Visibility.Visible;
            }
        }

        private void AddToFavoritesCommand_Executed()
        {
            if (Playlist.Table.SelectedItems.Count <= 0)
            {
                return;
            }

            // Acts on every selected row using that row's own playlist; ToArray takes a snapshot
            // of the selection before the list entries change.
            foreach (var item in Playlist.Table.SelectedItems.OfType<PlaylistItem>().ToArray())
            {
                Lists.Instance.SetEntry(item.Name, "favorites", item.Playlist.UriHash, item.Playlist.GetType().Name);
            }

            // Adds call OnDataChanged, while the removal handlers below call RefreshData.
            Lists.Instance.OnDataChanged();
            _mainWindow.OnContextMenuStatusChanged(false);
        }

        private void RemoveFromFavoritesCommand_Executed()
        {
            if (Playlist.Table.SelectedItems.Count <= 0)
            {
                return;
            }

            foreach (var item in Playlist.Table.SelectedItems.OfType<PlaylistItem>().ToArray())
            {
                Lists.Instance.RemoveEntry(item.Name, "favorites", item.Playlist.UriHash, item.Playlist.GetType().Name);
            }

            Lists.Instance.RefreshData();
            _mainWindow.OnContextMenuStatusChanged(false);
        }

        private void RemoveFromGlobalFavoritesCommand_Executed()
        {
            if (Playlist.Table.SelectedItems.Count <= 0)
            {
                return;
            }

            foreach (var item in Playlist.Table.SelectedItems.OfType<PlaylistItem>().ToArray())
            {
                Lists.Instance.RemoveEntryGlobal(item.Name, "favorites", item.Playlist.GetType().Name);
            }

            Lists.Instance.RefreshData();
            _mainWindow.OnContextMenuStatusChanged(false);
        }

        private void AddToBlacklistCommand_Executed()
        {
            if (Playlist.Table.SelectedItems.Count <= 0)
            {
                return;
            }

            foreach (var item in Playlist.Table.SelectedItems.OfType<PlaylistItem>().ToArray())
            {
                Lists.Instance.SetEntry(item.Name, "blacklist", item.Playlist.UriHash, item.Playlist.GetType().Name);
            }

            Lists.Instance.OnDataChanged();
            _mainWindow.OnContextMenuStatusChanged(false);
        }

        private void RemoveFromBlacklistCommand_Executed()
        {
            if (Playlist.Table.SelectedItems.Count <= 0)
            {
                return;
            }

            foreach (var item in Playlist.Table.SelectedItems.OfType<PlaylistItem>().ToArray())
            {
                Lists.Instance.RemoveEntry(item.Name, "blacklist", item.Playlist.UriHash, item.Playlist.GetType().Name);
            }

            Lists.Instance.RefreshData();
            _mainWindow.OnContextMenuStatusChanged(false);
        }

        private void RemoveFromGlobalBlacklistCommand_Executed()
        {
            if (Playlist.Table.SelectedItems.Count <= 0)
            {
                return;
            }

            foreach (var item in Playlist.Table.SelectedItems.OfType<PlaylistItem>().ToArray())
            {
                Lists.Instance.RemoveEntryGlobal(item.Name, "blacklist", item.Playlist.GetType().Name);
            }

            Lists.Instance.RefreshData();
            _mainWindow.OnContextMenuStatusChanged(false);
        }

        private async void RemoveSelectedCommand_Executed()
        {
            if (Playlist.Table.SelectedItems.Count <= 0)
            {
                return;
            }

            // A snapshot is taken because removing rows changes the live selection while it is
            // being walked.
            foreach (var selectedItem in Playlist.Table.SelectedItems.OfType<PlaylistItem>().ToArray())
            {
                if (selectedItem != null)
                {
                    // A selected item that is playing is stopped and CurrentPlayItem is cleared
                    // before the row is removed.
                    if (_mainWindow.PlayerControl.CurrentPlayItem != null && _mainWindow.PlayerControl.CurrentPlayItem.Equals(selectedItem))
                    {
                        await _mainWindow.PlayerControl.CurrentPlayItem?.Stop();
                        _mainWindow.PlayerControl.CurrentPlayItem = null;
                    }

                    Playlist.ItemsCollection.Remove(selectedItem);
                }
            }

            // IPTV rows cache Index, so every remaining row is renumbered from its new position.
            if (Playlist.GetType() == typeof(IptvPlaylist))
            {
                foreach (var playlistItem in Playlist.Items)
                {
                    playlistItem.Index = Playlist.Items.IndexOf(playlistItem) + 1;
                }
            }

            _mainWindow.OnContextMenuStatusChanged(false);
        }

        private void RemoveSelectedTorrentsCommand_Executed()
        {
            if (Playlist.Table.SelectedItems.Count <= 0)
            {
                return;
            }

            // The torrent playlist removes its selected torrents itself.
            _mainWindow.Playlist.TorrentPlaylist.RemoveSelectedTorrents();
            _mainWindow.OnContextMenuStatusChanged(false);
        }

        private async void ClearPlaylistCommand_Executed()
        {
            // Torrent playlists clear themselves; other playlists stop the current item first if
            // it belongs to a playlist of the same type.
            if (Playlist.GetType() == typeof(TorrentPlaylist))
            {
                _mainWindow.Playlist.TorrentPlaylist.ClearPlaylist();
            }
            else
            {
                if (_mainWindow.PlayerControl.CurrentPlayItem != null && _mainWindow.PlayerControl.CurrentPlayItem.Playlist.GetType() == Playlist.GetType())
                {
                    await _mainWindow.PlayerControl.CurrentPlayItem?.Stop();
                    _mainWindow.PlayerControl.CurrentPlayItem = null;
                }

                Playlist.ItemsCollection.Clear();

                if (Playlist.GetType() == typeof(IptvPlaylist))
                {
                    // Clearing an IPTV playlist also forgets the remembered last playlist.
                    Settings.Instance.Set("lastIptvPlaylist", "");
                }
            }

            _mainWindow.OnContextMenuStatusChanged(false);
        }

        #endregion

        #region Event invocators

        /// <summary>
        /// Called by TorrentPlayAsync once a duration is known; the constructor's handler passes it
        /// on to the main window.
        /// </summary>
        public void OnDurationChanged()
        {
            DurationChanged?.Invoke(this, new DurationChangedEventArgs(Duration));
        }

        #endregion
    }
}
