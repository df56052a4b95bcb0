/*
 * Parses the text of an extended M3U playlist into its guide address and a list of channels, with
 * no dependence on the UI. Parse checks the #EXTM3U header, reads its guide attributes, then walks
 * the lines, holding each #EXTINF entry as pending until the next address line completes it.
 * Attributes and Title pull the quoted key="value" pairs and the display title out of a single
 * line.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MediaPlayer.Shared.Components.Parsers
{
    /// <summary>
    /// The text of an extended M3U list: its guide source and its channels.
    /// </summary>
    public class M3UText
    {
        /// <summary>
        /// Matches pairs such as tvg-id="abc" group-title="News"; a key may hold letters, digits,
        /// underscores and hyphens, and a value may not contain a quote.
        /// </summary>
        private static readonly Regex Attribute = new Regex(@"([\w-]+)=""([^""]*)""");

        public string EpgSource { get; private set; }

        public List<M3UChannel> Channels { get; } = new List<M3UChannel>();

        /// <summary>
        /// Null unless the text starts with #EXTM3U. Each #EXTINF line with an address after it
        /// gives a channel; comments, blank lines and entries without an address are skipped.
        /// </summary>
        public static M3UText Parse(string text)
        {
            // Leading BOM and blank space are stripped so the header is always lines[0], and all
            // three line-ending styles split alike; null or empty text yields one empty line and
            // so returns null.
            var lines = (text ?? "").TrimStart('\uFEFF', ' ', '\t', '\r', '\n').Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            if (!lines[0].StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // url-tvg wins over x-tvg-url when the header carries both.
            var header = Attributes(lines[0]);
            var m3uText = new M3UText
            {
                EpgSource = header.TryGetValue("url-tvg", out var source) || header.TryGetValue("x-tvg-url", out source) ? source : null
            };

            // The #EXTINF entry waiting for its address line; null when none is pending.
            M3UChannel channel = null;
            // The header line is walked too, but it starts with # and matches no branch.
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
                {
                    var attributes = Attributes(line);
                    // A new #EXTINF replaces a pending entry that never got an address, so that
                    // entry is dropped.
                    channel = new M3UChannel
                    {
                        Name = Title(line),
                        Category = attributes.TryGetValue("group-title", out var group) ? group : null,
                        Logo = attributes.TryGetValue("tvg-logo", out var logo) ? logo : null,
                        TvgId = attributes.TryGetValue("tvg-id", out var id) ? id : null,
                        TvgName = attributes.TryGetValue("tvg-name", out var name) ? name : null
                    };
                }
                else if (line.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase))
                {
                    // #EXTGRP only fills a category that group-title left empty, and only for a
                    // pending entry; 8 is the length of "#EXTGRP:".
                    if (channel != null && string.IsNullOrEmpty(channel.Category))
                    {
                        channel.Category = line.Substring(8).Trim();
                    }
                }
                else if (line.Length > 0 && !line.StartsWith("#") && channel != null)
                {
                    // The first non-blank, non-comment line after #EXTINF is its address; such
                    // lines with no pending entry are ignored.
                    channel.Address = line;
                    m3uText.Channels.Add(channel);
                    channel = null;
                }
            }

            return m3uText;
        }

        private static Dictionary<string, string> Attributes(string line)
        {
            // Keys compare case-insensitively, and a repeated key keeps its last value.
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in Attribute.Matches(line))
            {
                attributes[match.Groups[1].Value] = match.Groups[2].Value;
            }

            return attributes;
        }

        /// <summary>
        /// The title follows the first comma outside the attributes' quotes.
        /// </summary>
        private static string Title(string line)
        {
            // With #EXTINF:-1 tvg-name="A, B",News 1 the comma inside the quotes is skipped and
            // "News 1" is returned; a line with no comma outside quotes gives "".
            var inQuotes = false;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (line[i] == ',' && !inQuotes)
                {
                    return line.Substring(i + 1).Trim();
                }
            }

            return "";
        }
    }

    public class M3UChannel
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Category { get; set; }
        public string Logo { get; set; }
        public string TvgId { get; set; }
        public string TvgName { get; set; }
    }
}
