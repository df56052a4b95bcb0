/*
 * Builds media information for a playlist item from a VLC media object, copying its tag fields and
 * turning its duration into display text. When the media reports any tracks, it also writes one
 * block of text per stream into CodecText.
 */
using System.Linq;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Interops.Signatures;

namespace MediaPlayer.Shared.Models
{
    internal class PlaylistItemMediaInfoVlc : PlaylistItemMediaInfoBase
    {
        public PlaylistItemMediaInfoVlc(PlaylistItem playlistItem, object mediaInfoSource)
            : base(playlistItem)
        {
            // The source is typed as object, so anything other than a VlcMedia makes this cast
            // throw.
            var vlcMedia = (VlcMedia)mediaInfoSource;

            Title = vlcMedia.Title;
            Artist = vlcMedia.Artist;
            Album = vlcMedia.Album;
            Genre = vlcMedia.Genre;
            Publisher = vlcMedia.Publisher;
            Copyright = vlcMedia.Copyright;
            EncodedBy = vlcMedia.EncodedBy;
            Description = vlcMedia.Description;
            Date = vlcMedia.Date;
            Language = vlcMedia.Language;
            Rating = vlcMedia.Rating;
            TrackNumber = vlcMedia.TrackNumber;
            TrackId = vlcMedia.TrackID;
            // The cast to long drops any fraction of a millisecond before the value is formatted.
            Duration = Formatters.LongToTime((long)vlcMedia.Duration.TotalMilliseconds);
            ArtworkUrl = vlcMedia.ArtworkURL;

            // With no tracks CodecText is not assigned here and keeps whatever the base gave it.
            if (vlcMedia.TracksInformations.Any())
            {
                var codec = "";

                foreach (var track in vlcMedia.TracksInformations)
                {
                    // Each label goes through Lc._ before it is joined with the track's own
                    // values.
                    codec += Lc._("Stream #") + track.Id + ":";
                    codec += "\n\t" + Lc._("Type") + ": " + track.Type;
                    if (!string.IsNullOrWhiteSpace(track.CodecName))
                        codec += "\n\t" + Lc._("Codec") + ": " + track.CodecName;

                    // Only audio and video tracks get extra lines; other track types show just
                    // their stream number, type and codec. For example, audio track 1 adds its
                    // channel count and "48000 Hz" lines.
                    if (track.Type == MediaTrackTypes.Audio)
                    {
                        codec += "\n\t" + Lc._("Channels") + ": " + track.Audio.Channels;
                        codec += "\n\t" + Lc._("Rate") + ": " + track.Audio.Rate + " Hz";
                    }
                    else if (track.Type == MediaTrackTypes.Video)
                    {
                        codec += "\n\t" + Lc._("Resolution") + ": " + track.Video.Width + "x" + track.Video.Height;
                    }

                    // The blank line after each block separates the streams, so the finished text
                    // also ends with one.
                    codec += "\n\n";
                }

                CodecText = codec;
            }
        }
    }
}
