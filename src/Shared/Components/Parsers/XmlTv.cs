using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaPlayer.Win.Controls;

namespace MediaPlayer.Shared.Components.Parsers
{
    /// <summary>
    /// Reads a cached XMLTV guide (XmlTvGuide) and gives each channel of the IPTV playlist its
    /// programmes.
    /// </summary>
    public class XmlTv
    {
        private readonly IptvPlaylist _playlist;
        private Stream _stream;

        public XmlTv(IptvPlaylist playlist)
        {
            _playlist = playlist;
        }

        public Task OpenFileTaskAsync(string fileName)
        {
            _stream = File.OpenRead(fileName);
            return Task.CompletedTask;
        }

        public Task OpenGzipFileTaskAsync(string fileName)
        {
            _stream = new GZipStream(File.OpenRead(fileName), CompressionMode.Decompress);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A channel is found by the item's tvg-id, or else by its tvg-name or name among the
        /// channel's display names. An item that already got programmes from an earlier source of
        /// the same run keeps them.
        /// </summary>
        public async Task ReadStreamAsync(CancellationTokenSource cts)
        {
            XmlTvGuide guide;
            using (_stream)
            {
                guide = await Task.Run(() => XmlTvGuide.Read(_stream, cts.Token));
            }

            if (cts.IsCancellationRequested)
            {
                return;
            }

            foreach (var item in _playlist.ItemsCollection.ToArray().Where(x => x.IptvChannelProgrammes == null))
            {
                var channel = guide.FindChannel(item.IptvTvgId, item.IptvTvgName, item.Name);
                if (channel != null && guide.Programmes.TryGetValue(channel, out var programmes))
                {
                    item.IptvChannelProgrammes = programmes;
                }
            }
        }
    }
}
