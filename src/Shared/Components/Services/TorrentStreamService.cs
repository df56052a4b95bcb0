/*
 * Serves the files of the torrents folder over HTTP on one loopback port for both IPv4 and IPv6.
 * Each accepted connection runs on a pool task that reads GET or HEAD requests, resolves the path
 * inside the folder, answers the requested byte range, and then sends the body in 1 MiB blocks.
 * Before each block WaitForDownloadAsync raises CheckRange and waits for OnCheckRangeResult to
 * answer, matched through the request's token source in _requests, which _lock guards. Events are
 * posted to the context captured by Start, so Start should run on the thread the handlers need.
 * Stop cancels the server token and every waiting request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MediaPlayer.Shared.Models;

namespace MediaPlayer.Shared.Components.Services
{
    /// <summary>
    /// A small HTTP server on the loopback interface that streams the files of the torrents folder
    /// to the player while they download. Before each block it asks the playlist (CheckRange)
    /// whether the bytes are there, and waits while they are not.
    /// </summary>
    public sealed class TorrentStreamService
    {
        private static readonly Lazy<TorrentStreamService> Lazy =
            new Lazy<TorrentStreamService>(() => new TorrentStreamService());

        public static TorrentStreamService Instance { get { return Lazy.Value; } }

        /// <summary>
        /// Each CheckRange asks about at most this many bytes.
        /// </summary>
        private const int BlockSize = 1024 * 1024;
        /// <summary>
        /// With no answer within this time, the block is asked about again.
        /// </summary>
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Pause after a "not there" answer or a timeout before asking again.
        /// </summary>
        private static readonly TimeSpan NotDownloadedDelay = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// FindFreePort runs once, on the first read of Port.
        /// </summary>
        private readonly Lazy<int> _port = new Lazy<int>(FindFreePort);
        private readonly object _lock = new object();
        /// <summary>
        /// The open requests: each one's item uri, and the answer it waits for, by its token source.
        /// </summary>
        private readonly Dictionary<CancellationTokenSource, (Uri uri, TaskCompletionSource<bool> answer)> _requests =
            new Dictionary<CancellationTokenSource, (Uri, TaskCompletionSource<bool>)>();
        /// <summary>
        /// Null while stopped; Start and Stop use it as the running flag.
        /// </summary>
        private List<TcpListener> _listeners;
        private CancellationTokenSource _serverCts;
        private SynchronizationContext _context;
        private string _folder;

        private TorrentStreamService()
        {
        }

        public event EventHandler<RangeRequestEventArgs> RangeRequest;
        public event EventHandler<CheckRangeEventArgs> CheckRange;
        public event EventHandler<CheckRangeResultEventArgs> CheckRangeResult;

        /// <summary>
        /// Fixed from the first use, since item addresses are built with it before Start.
        /// </summary>
        public int Port => _port.Value;

        public void Start(string torrentsFolder)
        {
            lock (_lock)
            {
                // A second Start while running does nothing, even with another folder; Restart is
                // what changes the folder.
                if (_listeners != null)
                {
                    return;
                }

                // A full path, so the containment check in ServeRequestAsync compares resolved
                // paths with each other.
                _folder = Path.GetFullPath(torrentsFolder);
                // Raise posts the events here; null when Start runs on a thread without a context.
                _context = SynchronizationContext.Current;
                _serverCts = new CancellationTokenSource();
                _listeners = new List<TcpListener>();

                // localhost may resolve to either loopback address.
                foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
                {
                    try
                    {
                        // Both listeners share Port, so one address serves either loopback family.
                        var listener = new TcpListener(address, Port);
                        listener.Start();
                        _listeners.Add(listener);
                        // Runs without being awaited until the listener stops.
                        AcceptClients(listener, _serverCts.Token);
                    }
                    catch (SocketException)
                    {
                        // A machine without IPv6 is served on IPv4 alone.
                    }
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_listeners == null)
                {
                    return;
                }

                // The server token is cancelled before the listeners stop, so the accept loops and
                // any open requests end together.
                _serverCts.Cancel();
                _listeners.ForEach(x => x.Stop());
                _listeners = null;

                // Cancelling each waiting request's source makes its wait throw, which ends that
                // response.
                foreach (var cts in _requests.Keys.ToArray())
                {
                    cts.Cancel();
                }
            }
        }

        public void Restart(string torrentsFolder)
        {
            // The port stays the same across a restart; only the folder and the captured context
            // can change.
            Stop();
            Start(torrentsFolder);
        }

        /// <summary>
        /// The playlist's answer to CheckRange. It is passed on to the player and to the request
        /// that asked.
        /// </summary>
        public void OnCheckRangeResult(Uri uri, long lowerByte, long upperByte, bool isDownloaded, CancellationTokenSource cts)
        {
            // Raised for every answer, including one whose request is no longer waiting.
            Raise(CheckRangeResult, new CheckRangeResultEventArgs(uri, isDownloaded));

            lock (_lock)
            {
                // An answer for a request that already timed out or ended finds no entry and is
                // dropped; TrySetResult ignores a second answer.
                if (cts != null && _requests.TryGetValue(cts, out var request))
                {
                    request.answer.TrySetResult(isDownloaded);
                }
            }
        }

        /// <summary>
        /// Once an item stops, ends or fails, the requests waiting for its data end.
        /// </summary>
        public void OnPlaylistItemStateChanged(Uri uri, PlaylistItem.States state)
        {
            // Other states leave the waiting requests alone.
            if (state != PlaylistItem.States.Stopped && state != PlaylistItem.States.Ended && state != PlaylistItem.States.Error)
            {
                return;
            }

            lock (_lock)
            {
                // Requests are matched by Uri equality with the item's address.
                foreach (var request in _requests.Where(x => x.Value.uri == uri).ToArray())
                {
                    request.Key.Cancel();
                }
            }
        }

        private static int FindFreePort()
        {
            // Port 0 lets the system pick a free port, which is read and released for Start to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private async void AcceptClients(TcpListener listener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                // Each client runs on a pool task so a stream that waits on downloads does not
                // hold up accepting others.
                var _ = Task.Run(() => ServeClientAsync(client, token));
            }
        }

        private async Task ServeClientAsync(TcpClient client, CancellationToken serverToken)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            {
                // Any exception, cancellation included, ends only this connection, which the using
                // blocks then close.
                try
                {
                    // Requests on one connection are answered in turn, until the client closes it.
                    while (!serverToken.IsCancellationRequested && await ServeRequestAsync(client, stream, reader, serverToken))
                    {
                    }
                }
                catch (Exception)
                {
                    // The client went away, or the request was ended.
                }
            }
        }

        /// <summary>
        /// Returns whether the connection may carry another request.
        /// </summary>
        private async Task<bool> ServeRequestAsync(TcpClient client, Stream stream, StreamReader reader, CancellationToken serverToken)
        {
            // Null at the end of the stream, or an empty line, ends the connection.
            var requestLine = await reader.ReadLineAsync();
            if (string.IsNullOrEmpty(requestLine))
            {
                return false;
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string line;
            // Headers run to the blank line; lines without a colon are skipped, and a repeated
            // header keeps its last value.
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            // Connections are kept open unless the client sends Connection: close.
            var keepAlive = !(headers.TryGetValue("Connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase));
            var parts = requestLine.Split(' ');
            // A request such as POST /a HTTP/1.1 gets 405 with an empty body.
            if (parts.Length < 2 || (parts[0] != "GET" && parts[0] != "HEAD"))
            {
                await WriteHeadAsync(stream, "405 Method Not Allowed", 0);
                return keepAlive;
            }

            // The address is built as TorrentPlaylist builds its items' addresses, so the playlist
            // finds the item by it.
            var relativePath = Uri.UnescapeDataString(parts[1].Split('?')[0].TrimStart('/'));
            var uri = new Uri(new Uri("http://localhost:" + Port), relativePath);
            // A path such as ../x resolves outside the folder and, like a missing file, gets 404;
            // the added separator stops a sibling such as torrents2 from passing as inside
            // torrents.
            var file = Path.GetFullPath(Path.Combine(_folder, relativePath));
            if (!file.StartsWith(_folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            {
                await WriteHeadAsync(stream, "404 Not Found", 0);
                return keepAlive;
            }

            // Raised once per served request, before any range is checked.
            Raise(RangeRequest, new RangeRequestEventArgs(uri));

            var length = new FileInfo(file).Length;
            // Only the form bytes=a- or bytes=a-b is read; any other Range value is answered as a
            // whole-file 200.
            var range = headers.TryGetValue("Range", out var rangeHeader) ? Regex.Match(rangeHeader, @"bytes=(\d+)-(\d*)") : Match.Empty;
            var lower = range.Success ? long.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            // For a 1000-byte file, bytes=200- gives 200..999, bytes=200-5000 is clamped to
            // 200..999, and no Range header gives 0..999.
            var upper = range.Success && range.Groups[2].Value != "" ? Math.Min(long.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture), length - 1) : length - 1;

            // For a 1000-byte file, bytes=1500- gives lower 1500 above upper 999; an empty file
            // lands here too, since upper becomes -1.
            if (lower > upper)
            {
                await WriteHeadAsync(stream, "416 Range Not Satisfiable", 0, $"Content-Range: bytes */{length}");
                return keepAlive;
            }

            // For 200..999 the length sent is 800, with Content-Range: bytes 200-999/1000.
            await WriteHeadAsync(stream, range.Success ? "206 Partial Content" : "200 OK", upper - lower + 1,
                range.Success ? $"Content-Range: bytes {lower}-{upper}/{length}" : null);
            // HEAD gets the same headers and no body.
            if (parts[0] == "HEAD")
            {
                return keepAlive;
            }

            // This source ends on server stop and is also the key in _requests that Stop and
            // OnPlaylistItemStateChanged cancel.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(serverToken))
            using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var buffer = new byte[BlockSize];
                // For 0..2.5 MiB-1 the blocks are 0..1 MiB-1, 1 MiB..2 MiB-1 and 2 MiB..the end.
                for (var position = lower; position <= upper; position += BlockSize)
                {
                    var blockEnd = Math.Min(position + BlockSize - 1, upper);
                    // A block is read only after the playlist has said its bytes are on disk.
                    await WaitForDownloadAsync(client, uri, position, blockEnd, cts);

                    fileStream.Position = position;
                    var count = await fileStream.ReadAsync(buffer, 0, (int)(blockEnd - position + 1), cts.Token);
                    if (count <= 0)
                    {
                        // The promised length can't be met, so the connection is closed instead of
                        // reused.
                        return false;
                    }

                    await stream.WriteAsync(buffer, 0, count, cts.Token);
                }
            }

            return keepAlive;
        }

        /// <summary>
        /// Asks the playlist about the block until it answers that the bytes are there. Throws once
        /// the request is ended or the client has gone.
        /// </summary>
        private async Task WaitForDownloadAsync(TcpClient client, Uri uri, long lower, long upper, CancellationTokenSource cts)
        {
            while (true)
            {
                // Continuations run asynchronously, so TrySetResult, called under _lock on the
                // handler's thread, does not resume this method there.
                var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_lock)
                {
                    // Registered before CheckRange is raised so an immediate answer finds it; one
                    // entry per request, replaced each round.
                    _requests[cts] = (uri, answer);
                }

                try
                {
                    Raise(CheckRange, new CheckRangeEventArgs(uri, lower, upper, cts));
                    // A cancelled source finishes the delay as cancelled without throwing here;
                    // the throw comes from the delay below.
                    var answered = await Task.WhenAny(answer.Task, Task.Delay(AnswerTimeout, cts.Token));
                    // A "not there" answer and a timeout both lead to another round.
                    if (answered == answer.Task && answer.Task.Result)
                    {
                        return;
                    }

                    // Throws once the request is cancelled, which ends the response through
                    // ServeClientAsync.
                    await Task.Delay(NotDownloadedDelay, cts.Token);
                }
                finally
                {
                    lock (_lock)
                    {
                        // Removed each round, so late answers are dropped and Stop only cancels
                        // requests that are still waiting.
                        _requests.Remove(cts);
                    }
                }

                // Nothing is written while waiting, so a closed connection shows only here.
                if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
                {
                    throw new IOException("The client closed the connection.");
                }
            }
        }

        private static Task WriteHeadAsync(Stream stream, string status, long contentLength, string extraHeader = null)
        {
            // Every response is typed as octet-stream and advertises ranges; error answers carry a
            // zero Content-Length.
            var head = $"HTTP/1.1 {status}\r\n" +
                       "Content-Type: application/octet-stream\r\n" +
                       "Accept-Ranges: bytes\r\n" +
                       $"Content-Length: {contentLength}\r\n" +
                       (extraHeader != null ? extraHeader + "\r\n" : "") +
                       "\r\n";
            var bytes = Encoding.ASCII.GetBytes(head);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The handlers touch WPF objects, so they run on the context Start was called on (the UI
        /// thread in the program); without one, on the server's thread.
        /// </summary>
        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler == null)
            {
                return;
            }

            if (_context != null)
            {
                // Post returns at once, so Raise never waits for the handlers.
                _context.Post(_ => handler(this, args), null);
            }
            else
            {
                // Without a context the handler runs synchronously on the server's thread.
                handler(this, args);
            }
        }

        public class RangeRequestEventArgs : EventArgs
        {
            public RangeRequestEventArgs(Uri uri)
            {
                Uri = uri;
            }

            public Uri Uri { get; }
        }

        public class CheckRangeEventArgs : EventArgs
        {
            public CheckRangeEventArgs(Uri uri, long lowerByte, long upperByte, CancellationTokenSource cts)
            {
                Uri = uri;
                LowerByte = lowerByte;
                UpperByte = upperByte;
                Cts = cts;
            }

            public Uri Uri { get; }
            public long LowerByte { get; }
            public long UpperByte { get; }
            /// <summary>
            /// The source the playlist hands back to OnCheckRangeResult so the answer reaches this
            /// request.
            /// </summary>
            public CancellationTokenSource Cts { get; }
        }

        public class CheckRangeResultEventArgs : EventArgs
        {
            public CheckRangeResultEventArgs(Uri uri, bool isDownloaded)
            {
                Uri = uri;
                IsDownloaded = isDownloaded;
            }

            public Uri Uri { get; }
            public bool IsDownloaded { get; }
        }
    }
}
