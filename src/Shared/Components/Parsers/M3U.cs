using System;
using System.IO;
using System.Threading.Tasks;
using MediaPlayer.Shared.Models;
using MediaPlayer.Win.Components;
using MediaPlayer.Win.Controls;

namespace MediaPlayer.Shared.Components.Parsers
{
    /// <summary>
    /// Loads an M3U (M3U8) playlist into an IPTV playlist. The text is read by M3UText, which
    /// needs no WPF type; the items are made on the caller's (UI) thread, since PlaylistItem reads
    /// the main window when it is built.
    /// </summary>
    public class M3U
    {
        private readonly IptvPlaylist _playlist;
        private string _text;

        public M3U(IptvPlaylist playlist)
        {
            _playlist = playlist;
        }

        public async Task<bool> OpenFileTaskAsync(string fileName)
        {
            try
            {
                using (var reader = new StreamReader(fileName, true))
                {
                    _text = await reader.ReadToEndAsync();
                }
            }
            catch (Exception)
            {
                _text = null;
            }

            return !string.IsNullOrWhiteSpace(_text);
        }

        /// <summary>
        /// The list is downloaded into the IPTV temporary folder, under a hash of its address, and
        /// read from there.
        /// </summary>
        public async Task<bool> OpenUrlTaskAsync(string url)
        {
            var fileName = Path.Combine(FolderManager.IptvTmpFolder, Formatters.StringToHash(url) + ".m3u");

            return await Downloader.DownloadAsync(url, fileName) && await OpenFileTaskAsync(fileName);
        }

        /// <summary>
        /// False unless the text is an extended M3U list.
        /// </summary>
        public async Task<bool> ReadStreamAsync()
        {
            var text = _text;
            var m3uText = await Task.Run(() => M3UText.Parse(text));
            if (m3uText == null)
            {
                return false;
            }

            _playlist.EpgSource = m3uText.EpgSource;

            foreach (var channel in m3uText.Channels)
            {
                var uri = Helpers.PathToUri(channel.Address);
                if (uri == null)
                {
                    continue;
                }

                _playlist.AddItem(new PlaylistItem
                {
                    Name = channel.Name,
                    File = channel.Address,
                    Uri = uri,
                    Type = PlaylistItem.Types.Url,
                    Category = channel.Category,
                    Logo = Helpers.PathToUri(channel.Logo),
                    IptvTvgId = channel.TvgId,
                    IptvTvgName = channel.TvgName,
                    Playlist = _playlist
                });
            }

            return true;
        }
    }
}
