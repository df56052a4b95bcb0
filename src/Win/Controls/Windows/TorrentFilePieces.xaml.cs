/*
 * Lists each piece of one torrent playlist item with its priority and download state, refreshing
 * them from the torrent handle on the shared timer. TorrentPiecesMap supplies an inclusive first
 * and last piece index, and non-torrent items or items without a handle get an empty list.
 */
using System;
using System.Collections.ObjectModel;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Models;

namespace MediaPlayer.Win.Controls.Windows
{
    public partial class TorrentFilePieces
    {
        private readonly PlaylistItem _playlistItem;
        private DateTime _lastRefresh;
        public ObservableCollection<TorrentFilePiece> Pieces;

        public TorrentFilePieces(PlaylistItem playlistItem)
        {
            _playlistItem = playlistItem;
            InitializeComponent();
            // Ticks only while shown, so a closed window is not kept alive by the timer.
            Loaded += (sender, args) => Timer.Instance.Tick += Timer_Tick;
            Unloaded += (sender, args) => Timer.Instance.Tick -= Timer_Tick;
            Pieces = new ObservableCollection<TorrentFilePiece>();
            PiecesList.ItemsSource = Pieces;
            if (_playlistItem.Type != PlaylistItem.Types.Torrent || _playlistItem.TorrentHandle == null) return;
            // A map of 10 and 14 yields five pieces, 10 through 14.
            for (var i = _playlistItem.TorrentPiecesMap[0]; i <= _playlistItem.TorrentPiecesMap[1]; i++)
                Pieces.Add(new TorrentFilePiece
                {
                    Index = i,
                    Priority = _playlistItem.TorrentHandle.piece_priority(i),
                    IsDownloaded = _playlistItem.TorrentHandle.have_piece(i)
                });
        }

        private void Timer_Tick(object sender, Timer.TickEventArgs e)
        {
            // Refreshes at most every 2 seconds and only while visible, and _lastRefresh starts at
            // DateTime.MinValue, so the first visible tick always refreshes.
            if (_lastRefresh.AddSeconds(2) >= e.Time || !IsVisible) return;
            // Updates the existing piece objects in place, so the collection keeps its items and
            // order.
            foreach (var piece in Pieces)
            {
                piece.Priority = _playlistItem.TorrentHandle.piece_priority(piece.Index);
                piece.IsDownloaded = _playlistItem.TorrentHandle.have_piece(piece.Index);
            }

            // The next tick compares its time against this wall-clock stamp plus 2 seconds.
            _lastRefresh = DateTime.Now;
        }
    }
}
