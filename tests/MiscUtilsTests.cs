using System;
using System.Collections.Generic;
using DraleRel.utils;
using Windows.Data.Json;
using Xunit;

namespace DraleRel.Tests
{
    // The rules that requests, answers and reports rest on
    public class MiscUtilsTests
    {
        [Fact]
        public void BracketKeysBecomeNestedObjectsAndNumberedArrays()
        {
            var json = new Dictionary<string, string>
            {
                { "plays[10][startTime]", "b" },
                { "plays[2][startTime]", "a" },
                { "deviceInfo[dim][width]", "1280" },
                { "placement", "p" }
            }.DictionaryToJson().Stringify();
            Assert.Equal("{\"plays\":[{\"startTime\":\"a\"},{\"startTime\":\"b\"}],\"deviceInfo\":{\"dim\":{\"width\":\"1280\"}},\"placement\":\"p\"}", json);
        }

        [Fact]
        public void NamedValuesOfAnotherKindGiveTheDefaultOrThrow()
        {
            var obj = JsonValue.Parse("{\"n\":1.5,\"s\":\"x\",\"o\":{\"b\":true}}").GetObject();
            Assert.True(obj.TryGetNamedValue("n", out double number, 0));
            Assert.Equal(1.5, number);
            Assert.False(obj.TryGetNamedValue("s", out bool flag, true));
            Assert.True(flag);
            Assert.False(obj.TryGetNamedValue("missing", out string text, "default"));
            Assert.Equal("default", text);
            Assert.True(obj.TryGetNamedValue("o", out JsonObject inner, null));
            Assert.True(inner.GetNamedValue<bool>("b"));
            Assert.ThrowsAny<Exception>(() => obj.GetNamedValue<bool>("n"));
            Assert.ThrowsAny<Exception>(() => obj.GetNamedValue<double>("missing"));
        }

        [Fact]
        public void TimestampsAreUnixMillisecondsReadBackAsLocalTime()
        {
            Assert.Equal(0, DateTime.UnixEpoch.ToLocalTime().ConvertToTimestamp());
            var now = new DateTime(2026, 12, 18, 12, 30, 15, 250, DateTimeKind.Local);
            var back = ((double)now.ConvertToTimestamp()).ConvertFromTimestamp();
            Assert.Equal(now, back);
            Assert.Equal(DateTimeKind.Local, back.Kind);
        }

        [Fact]
        public void TimeZoneIsTheIanaIdOfTheTableRowForTheLocalZone()
        {
            var row = Assert.Single(TZMap.WindowsIanaMap, r => r.Olson == MiscUtils.GetCurrentCLDRTimeZone());
            Assert.Equal(TimeZoneInfo.Local.BaseUtcOffset, TimeSpan.Parse(row.UtcOffset.TrimStart('+')));
        }
    }
}
