using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ltnet;
using MediaPlayer.Win.Components;

namespace MediaPlayer.Shared.Components.Services
{
    /// <summary>
    /// Owns the torrent session. Its progress reporters are made when the service is first used,
    /// on the UI thread, so the TorrentStat bindings are updated there.
    /// </summary>
    public sealed class TorrentService
    {
        private static readonly Lazy<TorrentService> Lazy =
            new Lazy<TorrentService>(() => new TorrentService());

        public static TorrentService Instance { get { return Lazy.Value; } }

        public enum TorrentStates
        {
            Initializing,
            Checking,
            Downloading,
            Completed,
            Seeding,
            Stopped
        }

        public enum TorrentTypes
        {
            File,
            Url,
            Magnet
        }

        /// <summary>
        /// A magnet link has no metadata until peers send it; the wait for it is bounded.
        /// </summary>
        private static readonly TimeSpan MagnetMetadataTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The file being played gets the top priority; the torrent's other files stay at 0.
        /// </summary>
        private const int PlayingFilePriority = 7;

        private TorrentService()
        {
        }

        public Progress<float> TotalCompleteProgress { get; } = new Progress<float>();
        public Progress<int> DownloadRateProgress { get; } = new Progress<int>();
        public Progress<int> UploadRateProgress { get; } = new Progress<int>();
        public Progress<TorrentStates> StateProgress { get; } = new Progress<TorrentStates>();
        public Progress<int> PeersProgress { get; } = new Progress<int>();
        public Progress<int> SeedsProgress { get; } = new Progress<int>();

        public session Session { get; private set; }

        public void Start()
        {
            if (Session == null)
            {
                Session = new session();
            }
        }

        /// <summary>
        /// Returns null when the torrent can't be had, or, for a magnet link whose metadata did not
        /// arrive in time, a handle without torrent_file().
        /// </summary>
        public async Task<torrent_handle> AddItem(string fileName, TorrentTypes type)
        {
            try
            {
                Start();
                var savePath = FolderManager.TorrentsFolder;

                switch (type)
                {
                    case TorrentTypes.Magnet:
                        var handle = Session.add_torrent(fileName, savePath);
                        var waitUntil = DateTime.Now + MagnetMetadataTimeout;
                        while (handle.torrent_file() == null && DateTime.Now < waitUntil)
                        {
                            await Task.Delay(500);
                        }

                        return handle;

                    case TorrentTypes.Url:
                        var tmpFile = Path.GetTempFileName();
                        try
                        {
                            return await Downloader.DownloadAsync(fileName, tmpFile)
                                ? Session.add_torrent(new torrent_info(tmpFile), savePath)
                                : null;
                        }
                        finally
                        {
                            File.Delete(tmpFile);
                        }

                    default:
                        return Session.add_torrent(new torrent_info(fileName), savePath);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the torrent's file whose path is name, and reports the torrent's status about
        /// once a second until cts is cancelled.
        /// </summary>
        public void HandleDownload(torrent_handle handle, int[] torrentPiecesMap, string name, CancellationTokenSource cts)
        {
            SetFilePriority(handle, name, PlayingFilePriority);
            // The settings are in KiB, as MainWindow applies them.
            handle.set_download_limit(int.Parse(Settings.Instance.Get("torrentDownloadSpeedLimit", "0"), CultureInfo.InvariantCulture) * 1024);
            handle.set_upload_limit(int.Parse(Settings.Instance.Get("torrentUploadSpeedLimit", "0"), CultureInfo.InvariantCulture) * 1024);

            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    var status = handle.status();
                    ((IProgress<float>)TotalCompleteProgress).Report(status.progress);
                    ((IProgress<int>)DownloadRateProgress).Report(status.download_rate);
                    ((IProgress<int>)UploadRateProgress).Report(status.upload_rate);
                    ((IProgress<int>)PeersProgress).Report(status.num_peers);
                    ((IProgress<int>)SeedsProgress).Report(status.num_seeds);
                    ((IProgress<TorrentStates>)StateProgress).Report(status.is_finished ? TorrentStates.Completed : TorrentStates.Downloading);

                    try
                    {
                        await Task.Delay(1000, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            });
        }

        public void StopDownload(torrent_handle handle, int[] torrentPiecesMap, string name, CancellationTokenSource cts)
        {
            cts?.Cancel();
            SetFilePriority(handle, name, 0);
            handle.clear_piece_deadlines();
            ((IProgress<TorrentStates>)StateProgress).Report(TorrentStates.Stopped);
        }

        /// <summary>
        /// name is the file's path in the torrent, as TorrentPlaylist names its items.
        /// </summary>
        private static void SetFilePriority(torrent_handle handle, string name, int priority)
        {
            var torrentInfo = handle.torrent_file();
            for (var i = 0; i < torrentInfo.num_files(); i++)
            {
                if (Formatters.StringToUtf8(torrentInfo.file_at(i)) == name)
                {
                    handle.file_priority(i, priority);
                }
            }
        }
    }
}
