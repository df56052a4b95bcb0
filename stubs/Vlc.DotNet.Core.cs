// Stand-in for the Vlc.DotNet.Core library (the libvlc engine), which no registry here serves.
// It decodes and renders nothing: it holds the player's state and raises the events that the
// player's handlers expect. The README names it.
using System;
using System.Collections.Generic;
using System.IO;
using Vlc.DotNet.Core.Interops.Signatures;

namespace Vlc.DotNet.Core.Interops.Signatures
{
    public enum MediaStates { NothingSpecial, Opening, Buffering, Playing, Paused, Stopped, Ended, Error }

    public enum MediaTrackTypes { Unknown = -1, Audio, Video, Text }

    public struct MediaTrackInfosStructure
    {
        public int Id;
        public MediaTrackTypes Type;
        public string CodecName;
        public AudioTrackInfos Audio;
        public VideoTrackInfos Video;
    }

    public struct AudioTrackInfos
    {
        public uint Channels;
        public uint Rate;
    }

    public struct VideoTrackInfos
    {
        public uint Width;
        public uint Height;
    }
}

namespace Vlc.DotNet.Core
{
    public class TrackDescription
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// No media is decoded, so every list of tracks is empty.
    /// </summary>
    public class TracksManagement
    {
        public int Count => 0;
        public IEnumerable<TrackDescription> All => new TrackDescription[0];
        public TrackDescription Current { get; set; }
    }

    public class AudioManagement
    {
        public bool IsMute { get; set; }
        public int Volume { get; set; } = 100;
        public TracksManagement Tracks { get; } = new TracksManagement();
    }

    public class AdjustmentsManagement
    {
        public float Contrast { get; set; } = 1;
        public float Brightness { get; set; } = 1;
        public float Hue { get; set; }
        public float Saturation { get; set; } = 1;
        public float Gamma { get; set; } = 1;
    }

    public class VideoManagement
    {
        public TracksManagement Tracks { get; } = new TracksManagement();
        public string Deinterlace { get; set; }
        public AdjustmentsManagement Adjustments { get; } = new AdjustmentsManagement();
    }

    public class VlcMedia
    {
        public VlcMedia(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Genre { get; set; }
        public string Publisher { get; set; }
        public string Copyright { get; set; }
        public string EncodedBy { get; set; }
        public string Description { get; set; }
        public string Date { get; set; }
        public string Language { get; set; }
        public string Rating { get; set; }
        public string TrackNumber { get; set; }
        public string TrackID { get; set; }
        public TimeSpan Duration { get; set; }
        public string ArtworkURL { get; set; }
        public MediaTrackInfosStructure[] TracksInformations { get; set; } = new MediaTrackInfosStructure[0];
    }

    public class VlcMediaPlayer
    {
        private VlcMedia _media;

        /// <summary>
        /// This stub never raises Buffering, EncounteredError or LengthChanged; the library raises
        /// them from libvlc's events.
        /// </summary>
        public event EventHandler<VlcMediaPlayerBufferingEventArgs> Buffering;
        public event EventHandler<VlcMediaPlayerPlayingEventArgs> Playing;
        public event EventHandler<VlcMediaPlayerPausedEventArgs> Paused;
        public event EventHandler<VlcMediaPlayerStoppedEventArgs> Stopped;
        public event EventHandler<VlcMediaPlayerEndReachedEventArgs> EndReached;
        public event EventHandler<VlcMediaPlayerEncounteredErrorEventArgs> EncounteredError;
        public event EventHandler<VlcMediaPlayerLengthChangedEventArgs> LengthChanged;

        public MediaStates State { get; private set; } = MediaStates.NothingSpecial;
        /// <summary>
        /// Setting Time only stores the value here; in the library it seeks the media.
        /// </summary>
        public long Time { get; set; }
        /// <summary>
        /// Length stays 0 here, since nothing is opened; the library reports the media's length in
        /// milliseconds.
        /// </summary>
        public long Length { get; private set; }
        public AudioManagement Audio { get; } = new AudioManagement();
        public VideoManagement Video { get; } = new VideoManagement();
        public TracksManagement SubTitles { get; } = new TracksManagement();

        /// <summary>
        /// The options are ignored here; the library hands them to libvlc with the media.
        /// </summary>
        public VlcMedia SetMedia(Uri uri, params string[] options)
        {
            _media = new VlcMedia(uri);
            Time = 0;
            State = MediaStates.NothingSpecial;
            return _media;
        }

        public VlcMedia GetMedia()
        {
            return _media;
        }

        public void Play()
        {
            if (_media == null) return;
            State = MediaStates.Playing;
            // Playing is raised at once on the calling thread here, whereas the library raises it
            // later from libvlc's thread.
            Playing?.Invoke(this, new VlcMediaPlayerPlayingEventArgs());
        }

        public void Pause()
        {
            if (_media == null) return;
            State = MediaStates.Paused;
            Paused?.Invoke(this, new VlcMediaPlayerPausedEventArgs());
        }

        /// <summary>
        /// Nothing is rendered, so there is no picture to write.
        /// </summary>
        public bool TakeSnapshot(FileInfo file)
        {
            return false;
        }

        public void OnMediaPlayerStopped()
        {
            State = MediaStates.Stopped;
            Stopped?.Invoke(this, new VlcMediaPlayerStoppedEventArgs());
        }

        public void OnMediaPlayerEndReached()
        {
            State = MediaStates.Ended;
            EndReached?.Invoke(this, new VlcMediaPlayerEndReachedEventArgs());
        }
    }

    public class VlcMediaPlayerBufferingEventArgs : EventArgs
    {
        public VlcMediaPlayerBufferingEventArgs(float newCache)
        {
            NewCache = newCache;
        }

        public float NewCache { get; }
    }

    public class VlcMediaPlayerPlayingEventArgs : EventArgs { }
    public class VlcMediaPlayerPausedEventArgs : EventArgs { }
    public class VlcMediaPlayerStoppedEventArgs : EventArgs { }
    public class VlcMediaPlayerEndReachedEventArgs : EventArgs { }
    public class VlcMediaPlayerEncounteredErrorEventArgs : EventArgs { }
    public class VlcMediaPlayerLengthChangedEventArgs : EventArgs { }
}
