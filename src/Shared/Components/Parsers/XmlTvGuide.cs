using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using MediaPlayer.Shared.Components.RangeTree;
using MediaPlayer.Shared.Models;
using RangeTree;

namespace MediaPlayer.Shared.Components.Parsers
{
    /// <summary>
    /// An XMLTV programme guide: its channels' display names and one programme tree per channel,
    /// keyed by local times as yyyyMMddHHmmss numbers.
    /// </summary>
    public class XmlTvGuide
    {
        public Dictionary<string, List<string>> ChannelNames { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, RangeTree<long, XmlTvRangeItem>> Programmes { get; } = new Dictionary<string, RangeTree<long, XmlTvRangeItem>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the guide from the stream; once the token is cancelled it stops reading and keeps
        /// what it has.
        /// </summary>
        public static XmlTvGuide Read(Stream stream, CancellationToken token)
        {
            var guide = new XmlTvGuide();
            var programmes = new Dictionary<string, List<XmlTvRangeItem>>(StringComparer.OrdinalIgnoreCase);
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };

            using (var reader = XmlReader.Create(stream, settings))
            {
                reader.MoveToContent();
                while (!reader.EOF && !token.IsCancellationRequested)
                {
                    if (reader.NodeType != XmlNodeType.Element || (reader.Name != "channel" && reader.Name != "programme"))
                    {
                        reader.Read();
                        continue;
                    }

                    // ReadFrom moves the reader past the element.
                    var element = (XElement)XNode.ReadFrom(reader);
                    var channelId = (string)element.Attribute(element.Name == "channel" ? "id" : "channel");
                    if (string.IsNullOrEmpty(channelId))
                    {
                        continue;
                    }

                    if (element.Name == "channel")
                    {
                        guide.ChannelNames[channelId] = element.Elements("display-name").Select(x => x.Value.Trim()).ToList();
                    }
                    else if (ReadProgramme(element) is XmlTvRangeItem item)
                    {
                        if (!programmes.TryGetValue(channelId, out var list))
                        {
                            programmes[channelId] = list = new List<XmlTvRangeItem>();
                        }

                        list.Add(item);
                    }
                }
            }

            foreach (var channel in programmes)
            {
                guide.Programmes[channel.Key] = new RangeTree<long, XmlTvRangeItem>(channel.Value, new XmlTvRangeItemComparer());
            }

            return guide;
        }

        /// <summary>
        /// The channel id whose id is the given one, or else one of whose display names is one of
        /// the given names; null when there is none.
        /// </summary>
        public string FindChannel(string tvgId, params string[] names)
        {
            if (!string.IsNullOrWhiteSpace(tvgId) && ChannelNames.ContainsKey(tvgId))
            {
                return tvgId;
            }

            return ChannelNames.FirstOrDefault(x => x.Value.Any(name => names.Contains(name, StringComparer.OrdinalIgnoreCase))).Key;
        }

        /// <summary>
        /// Null for a programme without a readable start and stop.
        /// </summary>
        private static XmlTvRangeItem ReadProgramme(XElement element)
        {
            var start = ParseTime((string)element.Attribute("start"));
            var stop = ParseTime((string)element.Attribute("stop"));
            if (start == null || stop == null)
            {
                return null;
            }

            var programme = new IptvChannelProgramme
            {
                Start = start.Value,
                Stop = stop.Value,
                Date = int.TryParse(new string(((string)element.Element("date") ?? "").TakeWhile(char.IsDigit).ToArray()), out var date) ? date : 0,
                Titles = ByLang(element.Elements("title")),
                Descriptions = ByLang(element.Elements("desc")),
                Categories = element.Elements("category").GroupBy(Lang).ToDictionary(x => x.Key, x => x.Select(c => c.Value.Trim()).ToList()),
                Credits = element.Elements("credits").Elements().GroupBy(x => x.Name.LocalName).ToDictionary(x => x.Key, x => x.Select(c => c.Value.Trim()).ToList()),
                Ratings = element.Elements("rating").GroupBy(x => (string)x.Attribute("system") ?? "").ToDictionary(x => x.Key, x => ((string)x.First().Element("value") ?? "").Trim())
            };

            return new XmlTvRangeItem(programme, ToKey(programme.Start), ToKey(programme.Stop));
        }

        /// <summary>
        /// The first text of each language; text without a lang attribute is kept under "".
        /// </summary>
        private static Dictionary<string, string> ByLang(IEnumerable<XElement> elements)
        {
            return elements.GroupBy(Lang).ToDictionary(x => x.Key, x => x.First().Value.Trim());
        }

        private static string Lang(XElement element)
        {
            return (string)element.Attribute("lang") ?? "";
        }

        /// <summary>
        /// XMLTV times are "yyyyMMddHHmmss +zzzz"; without an offset they are UTC. The result is a
        /// local time.
        /// </summary>
        private static DateTime? ParseTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < 14 ||
                !DateTime.TryParseExact(value.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            {
                return null;
            }

            var offset = TimeSpan.Zero;
            var zone = value.Substring(14).Trim();
            if (zone.Length == 5 && (zone[0] == '+' || zone[0] == '-') &&
                int.TryParse(zone.Substring(1, 2), out var hours) && int.TryParse(zone.Substring(3, 2), out var minutes))
            {
                offset = new TimeSpan(hours, minutes, 0);
                if (zone[0] == '-')
                {
                    offset = offset.Negate();
                }
            }

            return new DateTimeOffset(time, offset).LocalDateTime;
        }

        public static long ToKey(DateTime time)
        {
            return long.Parse(time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }
}
