/*
 * Adds nothing to the base, so it carries only what the base takes from the playlist item.
 */
namespace MediaPlayer.Shared.Models
{
    internal class PlaylistItemMediaInfo : PlaylistItemMediaInfoBase
    {
        public PlaylistItemMediaInfo(PlaylistItem playlistItem)
            : base(playlistItem)
        { }
    }
}
