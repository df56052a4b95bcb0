/*
 * Tests the singleton local HTTP server that streams files from a folder. A class fixture starts
 * it once over a temporary folder holding one 5000-byte file. Each test instance hooks CheckRange
 * and answers through OnCheckRangeResult as the playlist would. The tests cover a range request
 * that is held until its bytes are reported downloaded, whole-file and missing-file requests, and
 * a held request that ends when its item stops.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MediaPlayer.Shared.Components.Services;
using MediaPlayer.Shared.Models;
using Xunit;

namespace MediaPlayer.Tests
{
    /// <summary>
    /// Serves a temporary folder for the tests of one class; the service is one instance for the
    /// process, so it is started once rather than for each test.
    /// </summary>
    public sealed class StreamServerFixture : IDisposable
    {
        /// <summary>
        /// A random name keeps separate runs apart; Dispose removes the folder and its contents.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// The byte cast wraps, so the content repeats 0–255, and a wrong offset shows up in the
        /// compared bytes.
        /// </summary>
        public readonly byte[] Content = Enumerable.Range(0, 5000).Select(x => (byte)x).ToArray();

        public StreamServerFixture()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Movie"));
            // The space in the file name puts an escaped character into the request path.
            File.WriteAllBytes(Path.Combine(Folder, "Movie", "a b.mkv"), Content);
            TorrentStreamService.Instance.Start(Folder);
        }

        public void Dispose()
        {
            // The server stops before the folder it serves is deleted.
            TorrentStreamService.Instance.Stop();
            Directory.Delete(Folder, true);
        }
    }

    public class TorrentStreamServiceTests : IClassFixture<StreamServerFixture>, IDisposable
    {
        private readonly TorrentStreamService _service = TorrentStreamService.Instance;
        private readonly byte[] _content;
        /// <summary>
        /// What the test, standing in for the playlist, answers to each CheckRange.
        /// </summary>
        private Func<TorrentStreamService.CheckRangeEventArgs, bool> _isDownloaded = e => true;

        public TorrentStreamServiceTests(StreamServerFixture fixture)
        {
            _content = fixture.Content;
            // xUnit builds a new instance for each test, so subscribing here and unsubscribing in
            // Dispose keeps handlers from piling up on the shared service.
            _service.CheckRange += AnswerCheckRange;
        }

        public void Dispose()
        {
            _service.CheckRange -= AnswerCheckRange;
        }

        private void AnswerCheckRange(object sender, TorrentStreamService.CheckRangeEventArgs e)
        {
            // Echoes the event's Uri, byte bounds and cancellation source back along with this
            // test's verdict.
            _service.OnCheckRangeResult(e.Uri, e.LowerByte, e.UpperByte, _isDownloaded(e), e.Cts);
        }

        // The address TorrentPlaylist gives the item.
        private Uri ItemUri => new Uri(new Uri("http://localhost:" + _service.Port), Path.Combine("Movie", "a b.mkv"));

        /// <summary>
        /// The proxy is turned off so requests reach the local service directly; the timeout stops
        /// a hung request from stalling the run.
        /// </summary>
        private static HttpClient Client() => new HttpClient(new HttpClientHandler { Proxy = null, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(30) };

        [Fact]
        public async Task Range_IsSentOnceThePlaylistSaysItIsDownloaded()
        {
            var asked = new ConcurrentQueue<Uri>();
            // The first check answers false and the second true, so the service must ask again
            // after a refusal before it sends.
            _isDownloaded = e =>
            {
                asked.Enqueue(e.Uri);
                return asked.Count > 1;
            };
            var results = new ConcurrentQueue<bool>();
            EventHandler<TorrentStreamService.CheckRangeResultEventArgs> checkRangeResult = (sender, e) => results.Enqueue(e.IsDownloaded);
            _service.CheckRangeResult += checkRangeResult;
            try
            {
                using (var client = Client())
                {
                    // Range bounds are inclusive: 1000–1999 is 1000 bytes.
                    var request = new HttpRequestMessage(HttpMethod.Get, ItemUri) { Headers = { Range = new RangeHeaderValue(1000, 1999) } };
                    var response = await client.SendAsync(request);

                    Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                    // The header gives the inclusive last byte and the full length, 5000.
                    Assert.Equal("bytes 1000-1999/5000", response.Content.Headers.ContentRange.ToString());
                    Assert.Equal(_content.Skip(1000).Take(1000), await response.Content.ReadAsByteArrayAsync());
                    Assert.Equal(new[] { ItemUri, ItemUri }, asked.ToArray());
                    // CheckRangeResult reports each answer in the order given.
                    Assert.Equal(new[] { false, true }, results.ToArray());
                }
            }
            finally
            {
                // Unsubscribing in finally keeps a failed assertion from leaving the handler on
                // the singleton.
                _service.CheckRangeResult -= checkRangeResult;
            }
        }

        [Fact]
        public async Task RequestWithoutRange_GetsTheWholeFile_AndAMissingFileIsNotFound()
        {
            using (var client = Client())
            {
                var response = await client.GetAsync(ItemUri);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(_content, await response.Content.ReadAsByteArrayAsync());

                // "other.mkv" resolves against the item's folder, giving Movie/other.mkv, which
                // does not exist.
                response = await client.GetAsync(new Uri(ItemUri, "other.mkv"));
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            }
        }

        [Fact]
        public async Task WaitingRequest_EndsWhenItsItemStops()
        {
            // Every check says not downloaded, so the request keeps waiting.
            _isDownloaded = e => false;

            using (var client = Client())
            {
                var body = client.GetByteArrayAsync(ItemUri);
                // After a second the body must still be pending, showing the request is held
                // rather than answered.
                await Task.Delay(1000);
                Assert.False(body.IsCompleted);

                _service.OnPlaylistItemStateChanged(ItemUri, PlaylistItem.States.Stopped);

                // The ten-second delay caps the wait; Same proves the body task finished first.
                Assert.Same(body, await Task.WhenAny(body, Task.Delay(10000)));
                // The ended request surfaces as an exception, not as a short body.
                await Assert.ThrowsAnyAsync<Exception>(() => body);
            }
        }
    }
}
