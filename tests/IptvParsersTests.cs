/*
 * Checks the IPTV parsers: M3U playlist text becomes channels with their attributes and guide
 * address, and an XMLTV guide, plain or gzip-compressed, becomes per-channel interval trees
 * queried by local-time keys. The guide tests also check channel lookup by id, falling back to
 * display name.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using MediaPlayer.Shared.Components.Parsers;
using RangeTree;
using Xunit;

namespace MediaPlayer.Tests
{
    public class IptvParsersTests
    {
        [Fact]
        public void M3U_GivesTheChannelsWithTheirAttributesAndTheGuideSource()
        {
            // The text starts with a byte order mark and uses CRLF line ends. An option line sits
            // between an entry and its address. One entry has no address before a blank line. One
            // tvg-name holds a comma, so the display name must be taken after the attributes.
            var text = "\uFEFF#EXTM3U url-tvg=\"http://guide.test/epg.xml.gz\"\r\n" +
                       "#EXTINF:-1 tvg-id=\"one.test\" tvg-name=\"One, HD\" tvg-logo=\"http://logo.test/1.png\" group-title=\"News\",Channel One\r\n" +
                       "#EXTVLCOPT:http-user-agent=Test\r\n" +
                       "http://stream.test/1.m3u8\r\n" +
                       "#EXTINF:-1,Without address\r\n" +
                       "\r\n" +
                       "#EXTINF:-1 tvg-id=\"two.test\",Channel Two\r\n" +
                       "#EXTGRP:Sport\r\n" +
                       "http://stream.test/2.ts\r\n";

            var m3u = M3UText.Parse(text);

            Assert.Equal("http://guide.test/epg.xml.gz", m3u.EpgSource);
            // The entry without an address is dropped, leaving two channels.
            Assert.Equal(new[] { "Channel One", "Channel Two" }, m3u.Channels.Select(x => x.Name));
            var one = m3u.Channels[0];
            Assert.Equal(("http://stream.test/1.m3u8", "News", "http://logo.test/1.png", "one.test", "One, HD"),
                (one.Address, one.Category, one.Logo, one.TvgId, one.TvgName));
            // The group line after the second entry supplies its category when no group-title
            // attribute is given.
            Assert.Equal(("http://stream.test/2.ts", "Sport"), (m3u.Channels[1].Address, m3u.Channels[1].Category));
        }

        [Fact]
        public void M3U_RefusesTextWithoutTheHeader()
        {
            // Without the #EXTM3U header the result is null, not an empty playlist.
            Assert.Null(M3UText.Parse("#EXTINF:-1,Channel\nhttp://stream.test/1.ts\n"));
        }

        /// <summary>
        /// Times carry a +13:00 offset. one.test has programmes at 09–10 and 11–12 on 1 March and
        /// at 09–10 on 2 March. two.test overlaps Morning and has two display names, the second
        /// matching only case-insensitively.
        /// </summary>
        private const string Guide = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<!DOCTYPE tv SYSTEM ""xmltv.dtd"">
<tv>
  <channel id=""one.test""><display-name>Channel One</display-name></channel>
  <channel id=""two.test""><display-name>Two</display-name><display-name>Channel Two</display-name></channel>
  <programme start=""20260301090000 +1300"" stop=""20260301100000 +1300"" channel=""one.test"">
    <title lang=""en"">Morning</title><title lang=""fr"">Matin</title><desc>News</desc>
    <category lang=""en"">News</category><credits><presenter>Ann</presenter><guest>Bob</guest><guest>Cy</guest></credits>
    <date>20260301</date><rating system=""VCHIP""><value>TV-G</value></rating>
  </programme>
  <programme start=""20260301110000 +1300"" stop=""20260301120000 +1300"" channel=""one.test""><title>Noon</title></programme>
  <programme start=""20260302090000 +1300"" stop=""20260302100000 +1300"" channel=""one.test""><title>Next day</title></programme>
  <programme start=""20260301090000 +1300"" stop=""20260301100000 +1300"" channel=""two.test""><title>Other</title></programme>
</tv>";

        /// <summary>
        /// The key of a time given in the guide's zone (+13:00, unlike any machine's), as local time.
        /// </summary>
        private static long Key(string time) =>
            XmlTvGuide.ToKey(DateTimeOffset.ParseExact(time + " +13:00", "yyyyMMddHHmm zzz", CultureInfo.InvariantCulture).LocalDateTime);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void XmlTv_FindsProgrammesByLocalTime(bool gzip)
        {
            var bytes = Encoding.UTF8.GetBytes(Guide);
            var stream = new MemoryStream();
            if (gzip)
            {
                // leaveOpen is true, so disposing the compressor writes the gzip trailer while the
                // memory stream stays usable for reading.
                using (var zip = new GZipStream(stream, CompressionMode.Compress, true)) zip.Write(bytes, 0, bytes.Length);
            }
            else
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            // Rewinds the stream so the reader starts at the first byte rather than at the end of
            // what was written.
            stream.Position = 0;
            var guide = XmlTvGuide.Read(gzip ? (Stream)new GZipStream(stream, CompressionMode.Decompress) : stream, CancellationToken.None);
            var one = guide.Programmes["one.test"];

            // 09:30 lies only inside Morning. Single also proves that two.test's overlapping
            // programme is kept out of one.test's tree.
            var morning = one.Query(Key("202603010930")).Single().IptvChannelProgramme;
            // Titles are keyed by their lang attribute; the desc without lang is stored under the
            // empty key.
            Assert.Equal(("Morning", "Matin", "News"), (morning.Titles["en"], morning.Titles["fr"], morning.Descriptions[""]));
            // Credits are keyed by element name, and the repeated guests are gathered in document
            // order.
            Assert.Equal(new[] { "Bob", "Cy" }, morning.Credits["guest"]);
            // Ratings are keyed by the system attribute, and the date element is read as the
            // number 20260301.
            Assert.Equal(("News", "TV-G", 20260301), (morning.Categories["en"].Single(), morning.Ratings["VCHIP"], morning.Date));
            // Start is the +13:00 time converted to this machine's local time, the same conversion
            // Key applies.
            Assert.Equal(DateTimeOffset.ParseExact("202603010900 +13:00", "yyyyMMddHHmm zzz", CultureInfo.InvariantCulture).LocalDateTime, morning.Start);

            // 10:30 falls in the gap between Morning's stop at 10:00 and Noon's start at 11:00.
            Assert.Empty(one.Query(Key("202603011030")));

            // The range covers 1 March from just after midnight to 23:59, taking Morning and Noon
            // but not the 2 March programme.
            var day = one.Query(new Range<long>(Key("202603010000") + 1, Key("202603012359")));
            // The comparison depends on order, so the results must come back sorted by start.
            Assert.Equal(new[] { "Morning", "Noon" }, day.Select(x => x.IptvChannelProgramme.Titles.Values.First()));
        }

        [Fact]
        public void XmlTv_FindsTheChannelByIdElseByDisplayName()
        {
            var guide = XmlTvGuide.Read(new MemoryStream(Encoding.UTF8.GetBytes(Guide)), CancellationToken.None);

            // A matching id wins, even though the display-name argument names the other channel.
            Assert.Equal("one.test", guide.FindChannel("one.test", "Channel Two"));
            // The unknown id and the null argument are passed over. "channel two" then matches
            // two.test's second display name regardless of case.
            Assert.Equal("two.test", guide.FindChannel("unknown", null, "channel two"));
            // No match by id or name gives null.
            Assert.Null(guide.FindChannel(null, "Nothing"));
        }
    }
}
