using System.Collections.Generic;
using MediaPlayer.Shared.Models;
using RangeTree;

namespace MediaPlayer.Shared.Components.RangeTree
{
    /// <summary>
    /// A programme in a channel's guide tree. Its range runs from start to stop, both as local
    /// times in yyyyMMddHHmmss numbers, the form every caller queries with.
    /// </summary>
    public class XmlTvRangeItem : IRangeProvider<long>
    {
        public XmlTvRangeItem(IptvChannelProgramme iptvChannelProgramme, long start, long stop)
        {
            IptvChannelProgramme = iptvChannelProgramme;
            Range = new Range<long>(start, stop);
        }

        public IptvChannelProgramme IptvChannelProgramme { get; }

        public Range<long> Range { get; }
    }

    /// <summary>
    /// Orders programmes by their start.
    /// </summary>
    public class XmlTvRangeItemComparer : IComparer<XmlTvRangeItem>
    {
        public int Compare(XmlTvRangeItem x, XmlTvRangeItem y)
        {
            return x.Range.From.CompareTo(y.Range.From);
        }
    }
}
