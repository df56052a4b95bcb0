/*
 * Fills a read-only info dialog for one playlist item, taking metadata from the live player source
 * or from the item itself, then loading artwork when a usable path exists.
 */
using System;
using System.Windows;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Models;

namespace MediaPlayer.Win.Controls.Dialogs
{
    public partial class ShowMediaInfo
    {
        public PlaylistItem PlaylistItem { get; set; }

        /// <summary>
        /// With a null source, this constructor always uses the item-based PlaylistItemMediaInfo.
        /// </summary>
        public ShowMediaInfo(PlaylistItem playlistItem) : this(playlistItem, null)
        {
        }
        
        /// <summary>
        /// Field initializers run before the constructor body, so this is set by the comparison
        /// below; the cast throws if the main window is another type.
        /// </summary>
        private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;
        
        public ShowMediaInfo(PlaylistItem playlistItem, object mediaInfoSource)
        {
            PlaylistItem = playlistItem;
            InitializeComponent();

            // Source-based info is used only when this item is currently playing and a source was
            // given; the cast gives both branches one type.
            var mediaInfo = !PlaylistItem.Equals(_mainWindow.PlayerControl.CurrentPlayItem) || mediaInfoSource == null
                ? new PlaylistItemMediaInfo(PlaylistItem)
                : new PlaylistItemMediaInfoVlc(PlaylistItem, mediaInfoSource) as PlaylistItemMediaInfoBase;

            NameTextBox.Text = mediaInfo.Name;
            LocationTextBox.Text = mediaInfo.Location;
            TitleTextBox.Text = mediaInfo.Title;
            ArtistTextBox.Text = mediaInfo.Artist;
            AlbumTextBox.Text = mediaInfo.Album;
            GenreTextBox.Text = mediaInfo.Genre;
            PublisherTextBox.Text = mediaInfo.Publisher;
            CopyrightTextBox.Text = mediaInfo.Copyright;
            EncodedByTextBox.Text = mediaInfo.EncodedBy;
            DescriptionTextBox.Text = mediaInfo.Description;
            DateTextBox.Text = mediaInfo.Date;
            LanguageTextBox.Text = mediaInfo.Language;
            RatingTextBox.Text = mediaInfo.Rating;
            TrackNumberTextBox.Text = mediaInfo.TrackNumber;
            TrackIdTextBox.Text = mediaInfo.TrackId;
            DurationTextBox.Text = mediaInfo.Duration;
            CodecTextBox.Text = mediaInfo.CodecText;

            // Blank artwork, or a path PathToUri turns into null, leaves the image empty.
            if (string.IsNullOrWhiteSpace(mediaInfo.ArtworkUrl)) return;
            var artworkUri = Helpers.PathToUri(mediaInfo.ArtworkUrl);
            if (artworkUri != null)
                ArtworkImage.Source = new System.Windows.Media.Imaging.BitmapImage(artworkUri);
        }
    }
}
