/*
 * Checks the Json helpers: normalization that ignores key order, typed safe getters with defaults,
 * dates read from ISO strings and epoch seconds, compact output for logs, rejection of a
 * non-object root, and populating a plain object from a JObject.
 */
using System;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixtarex.Tests.Util
{
    public class JsonTests
    {
        public class Settings { public int Level = 1; public string Name = "x"; }

        [Fact]
        public void LoadsNormalizesAndReadsSafely()
        {
            Assert.Equal(Json.NormalizeJsonString("{\"b\":[{\"d\":1,\"c\":2}],\"a\":true}"), Json.NormalizeJsonString("{\"a\":true,\"b\":[{\"c\":2,\"d\":1}]}"));
            var obj = Json.LoadObject("{\"n\":\"7\",\"f\":1.5,\"when\":\"2020-01-02T03:04:05Z\",\"epoch\":86400,\"list\":[1,2]}");
            Assert.Equal(7, obj.SafeGetInt("n"));
            Assert.Equal(1.5f, obj.SafeGet<float>("f"));
            // Missing keys return the given default, or an empty string when no default is passed.
            Assert.Equal(9, obj.SafeGetInt("missing", 9));
            Assert.Equal("", obj.SafeGetString("missing"));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), obj.SafeGetDateTime("when"));
            // The value 86400 seconds is one day after 1970-01-01, so it reads as 1970-01-02 00:00
            // UTC.
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), obj.SafeGetDateTime("epoch", JTokenExtentions.DateTimeFormat.Epoch));
            Assert.Equal(new[] { 1, 2 }, obj.SafeGetArray<int>("list"));
            // As the expected string shows, the whitespace is removed and the braces are doubled.
            Assert.Equal("{{\"a\":1}}", Json.LoadObject("{ \"a\" : 1 }").ToLogFriendlyString());
            // A top-level array is not an object, so loading it throws.
            Assert.Throws<Newtonsoft.Json.JsonReaderException>(() => Json.LoadObject("[1]"));

            var settings = new Settings();
            // Only Level is in the JSON, so Name keeps its initial value "x".
            JObject.Parse("{\"Level\":3}").Populate(settings);
            Assert.Equal(3, settings.Level);
            Assert.Equal("x", settings.Name);
        }
    }
}
