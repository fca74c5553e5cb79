using System;
using SelbeRia.Helpers;
using Xunit;

namespace SelbeRia.Tests
{
    public class HelperTests
    {
        [Fact]
        public void VersionStringsCompareByTheirParts()
        {
            Assert.Equal(0, VersionHelper.CompareVersions("1.2", "1.2.0"));
            Assert.Equal(1, VersionHelper.CompareVersions("10.2", "10.1.5"));
            Assert.Equal(-1, VersionHelper.CompareVersions("1.9", "1.10"));
            Assert.Equal(-1, VersionHelper.CompareVersions("1.2", "1.2.0.1"));
            Assert.Equal(0, VersionHelper.CompareVersions("1.x", "1.5"));
            Assert.Equal(-1, VersionHelper.CompareVersions("1.2-beta", "1.5"));
            Assert.True(VersionHelper.IsOK("2.0", "1.9.9"));
            Assert.False(VersionHelper.IsOK("1.9.9", "2.0"));
        }

        [Fact]
        public void UnixTimeCountsFrom1970()
        {
            DateTime newYear = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Assert.Equal(1704067200000L, newYear.ToUnixUTCTime());
            Assert.Equal(newYear, 1704067200000L.FromUnixUTCToUTC());
            Assert.Equal(newYear.ToLocalTime(), 1704067200000L.FromUnixUTCToLocal());
            Assert.Equal("2024-01-01T00:00:00.4Z", newYear.AddMilliseconds(400).ToJSONTime());
        }

        [Fact]
        public void MatchIntervalIncludesTheStartAndCrossesMidnight()
        {
            DateTime day = new DateTime(2024, 5, 1);
            Assert.True(day.AddHours(8).MatchInterval("08:00-09:00"));
            Assert.False(day.AddHours(9).MatchInterval("08:00-09:00"));
            Assert.True(day.AddHours(23).MatchInterval("22:30-02:15"));
            Assert.True(day.AddHours(1).MatchInterval("22:30-02:15"));
            Assert.False(day.AddHours(3).MatchInterval("22:30-02:15"));
            Assert.True(day.AddHours(8.5).MatchInterval("01:00-02:00, 08:00-09:00"));
            foreach (string unmatched in new[] { null, " ", "08-09", "08:00", "08:00-08:00" })
            {
                Assert.False(day.AddHours(8).MatchInterval(unmatched));
            }
        }
    }
}
