/*
 * Checks two formatting helpers: milliseconds shown as a clock that gains an hours field from one
 * hour on, and byte counts in thousand-based units with the sign kept.
 */
using MediaPlayer.Shared.Components;
using Xunit;

namespace MediaPlayer.Tests
{
    public class FormattersTests
    {
        [Fact]
        public void LongToTime_AddsHoursFromOneHour()
        {
            // 3599999 ms is one millisecond short of an hour, so only minutes and seconds show;
            // 3600000 adds the hours field.
            Assert.Equal("59:59", Formatters.LongToTime(3599999));
            Assert.Equal("01:00:00", Formatters.LongToTime(3600000));
        }

        [Fact]
        public void LongToReadableFileSize_UsesDecimalUnitsAndKeepsTheSign()
        {
            // The expected values are built with the current culture's n2 format, so the test
            // passes under any separator settings.
            Assert.Equal($"{999.0:n2} B", Formatters.LongToReadableFileSize(999));
            Assert.Equal($"{1.5:n2} MB", Formatters.LongToReadableFileSize(1500000));
            Assert.Equal($"-{2.0:n2} KB", Formatters.LongToReadableFileSize(-2000));
        }
    }
}
