/*
 * Tests the Json reader and writer. Malformed text throws FormatException, a repeated key keeps
 * its last value, and escapes are decoded. Typed lookups return a default on a missing key or a
 * wrong type, and Stringify output parses back to equal values.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ZenneVik.RogueRacing;

public class JsonTests
{
    [Fact]
    public void ReaderIsStrictAndFailsClosed()
    {
        Assert.Throws<FormatException>(() => Json.Parse("{\"a\":[1,2"));
        Assert.Throws<FormatException>(() => Json.Parse("trux"));
        Assert.Throws<FormatException>(() => Json.Parse("{\"a\" 1}"));
        Assert.Throws<FormatException>(() => Json.Parse("1.2.3"));
        var o = Json.Obj(Json.Parse("{\"k\":1,\"k\":2,\"s\":\"a\\u0041\\n\"}"));
        // Numbers come back as double, and the second "k" replaces the first.
        Assert.Equal(2.0, o["k"]);
        Assert.Equal("aA\n", o["s"]);
    }

    [Fact]
    public void LookupsFallBackInsteadOfThrowing()
    {
        var o = Json.Obj(Json.Parse("{\"n\":\"x\",\"b\":\"true\",\"t\":true,\"l\":[null,false]}"));
        Assert.Equal(7, o.Num("n", 7));
        // The string "true" is not a boolean, so Bool falls back to false.
        Assert.False(o.Bool("b"));
        Assert.True(o.Bool("t"));
        Assert.Empty(Json.Obj(o.Get("missing")));
        Assert.Equal(2, Json.Arr(o.Get("l")).Count);
        Assert.Empty(Json.Arr(o.Get("n")));
    }

    [Fact]
    public void StringifyRoundTripsWhatItWrites()
    {
        var value = new Dictionary<string, object> { { "name", "Quote \" back\\slash\ttab\u0001" }, { "n", 1.5 }, { "list", new List<object> { true, null, "x" } } };
        var prev = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE, culture-sensitive formatting would write 1.5 as "1,5". The round trip
        // therefore shows that Stringify writes numbers independently of the current culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            string text = Json.Stringify(value);
            var back = Json.Obj(Json.Parse(text));
            Assert.Equal(value["name"], back["name"]);
            Assert.Equal(1.5, back["n"]);
            Assert.Equal(3, Json.Arr(back["list"]).Count);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = prev; }
    }
}
