/*
 * Checks the driver's pure rules directly: building setPilot parameters, expanding address ranges,
 * reading MACs and pilots, the small JSON reader and writer, colour conversion and event ids. Two
 * tests also use WizBulb: one for the protocol calls, and one, through Host, for the lower limit
 * on the poll interval.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using GalroRen;
using Xunit;

// The rules that the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// The current state given to BuildParams is on at 50% unless a test says otherwise.
    /// </summary>
    private static Dictionary<string, object> Build(WizAction a, bool on = true, int dimming = 50) =>
        WizPlatform.BuildParams(a, new WizState { On = on, Dimming = dimming });

    [Fact]
    public void BuildParamsPowerComesFirstAndOffSendsTheStateAlone()
    {
        // Toggle inverts the current state and wins over Power, so on plus Toggle sends false even
        // with Power true, and off plus Toggle sends true. A scene alone also turns the light on.
        Assert.Equal(false, Build(new WizAction { Toggle = true, Power = true })["state"]);
        Assert.Equal(true, Build(new WizAction { Toggle = true }, on: false)["state"]);
        Assert.Equal(true, Build(new WizAction { Scene = 6 })["state"]);
        // Power false drops every other field, so only state is sent.
        Assert.Equal(new[] { "state" }, Build(new WizAction { Power = false, Dimming = 50, Temp = 3000 }).Keys);
    }

    [Fact]
    public void BuildParamsAbsoluteLevelWinsOverAStepAndBothAreClamped()
    {
        // 30 wins over the step. 95 + 10 = 105 is clamped to 100, 15 - 10 = 5 is raised to 10, and
        // an absolute 0 becomes 10 instead of off; this is the same 10 to 100 range that WizBulb
        // accepts.
        Assert.Equal(30, Build(new WizAction { Dimming = 30, DimDelta = 10 })["dimming"]);
        Assert.Equal(100, Build(new WizAction { DimDelta = 10 }, dimming: 95)["dimming"]);
        Assert.Equal(10, Build(new WizAction { DimDelta = -10 }, dimming: 15)["dimming"]);
        Assert.Equal(10, Build(new WizAction { Dimming = 0 })["dimming"]);
        Assert.False(Build(new WizAction { Power = true }).ContainsKey("dimming"));
    }

    [Fact]
    public void BuildParamsSendsOneColourModeTemperatureOverColourOverScene()
    {
        // Temperature 9000 is clamped to 6500 and, as the first colour mode, drops both colour and
        // scene.
        var t = Build(new WizAction { Temp = 9000, HasRgb = true, R = 1, Scene = 6 });
        Assert.Equal(6500, t["temp"]);
        Assert.False(t.ContainsKey("r") || t.ContainsKey("sceneId"));

        // Channels are clamped to 0 to 255: 300 gives 255 and -5 gives 0.
        var c = Build(new WizAction { HasRgb = true, R = 300, G = -5, B = 7, Scene = 6 });
        Assert.Equal((255, 0, 7), ((int)c["r"], (int)c["g"], (int)c["b"]));
        Assert.False(c.ContainsKey("sceneId"));

        Assert.Equal(6, Build(new WizAction { Scene = 6 })["sceneId"]);
    }

    [Fact]
    public void ExpandRangesCidrLeavesOutTheNetworkAndBroadcastButNotForSlash31And32()
    {
        var net = WizProtocol.ExpandRanges("127.0.5.9/30", 100);
        Assert.Equal(new[] { "127.0.5.9", "127.0.5.10" }, net);
        Assert.Equal(new[] { "127.0.5.8", "127.0.5.9" }, WizProtocol.ExpandRanges("127.0.5.9/31", 100));
        Assert.Equal(new[] { "127.0.5.9" }, WizProtocol.ExpandRanges("127.0.5.9/32", 100));
        // A /15 gives nothing, not the 100 that the cap would allow, and so do a prefix that is
        // not a number and a prefix with no address. Spaces, commas and semicolons all separate
        // entries.
        Assert.Empty(WizProtocol.ExpandRanges("127.0.0.0/15 127.0.0.0/x /24", 100));
    }

    [Fact]
    public void ExpandRangesDashRangesRunToAnOctetOrAnAddressAndDropReversedOrTooWideOnes()
    {
        Assert.Equal(new[] { "127.0.5.254", "127.0.5.255" }, WizProtocol.ExpandRanges("127.0.5.254-255", 100));
        Assert.Equal(new[] { "127.0.5.255", "127.0.6.0" }, WizProtocol.ExpandRanges("127.0.5.255-127.0.6.0", 100));
        Assert.Empty(WizProtocol.ExpandRanges("127.0.5.9-3, 127.0.0.0-127.0.16.1", 100000));
        Assert.Equal(4097, WizProtocol.ExpandRanges("127.0.0.0-127.0.16.0", 100000).Count);
    }

    [Fact]
    public void ExpandRangesStopsAtTheCapAndKeepsEachHostOnce()
    {
        // The second range repeats .1 and .2, which are kept once in first-seen order; the /24 is
        // cut off at the cap of 5.
        Assert.Equal(new[] { "127.0.5.1", "127.0.5.2", "127.0.5.3" }, WizProtocol.ExpandRanges("127.0.5.1-2;127.0.5.1-3", 100));
        Assert.Equal(5, WizProtocol.ExpandRanges("127.0.5.0/24 127.0.6.1", 5).Count);
    }

    [Fact]
    public void NormalizeMacKeepsLowerCaseHexDigitsOnly()
    {
        Assert.Equal("a8bb50123456", WizProtocol.NormalizeMac("A8:BB:50:12:34:56"));
        // Null gives an empty string instead of an exception.
        Assert.Equal("", WizProtocol.NormalizeMac(null!));
    }

    [Fact]
    public void ParsePilotFillsTheMissingFieldsAndAnyChannelMeansColour()
    {
        // Missing dimming reads as 100, temp 2700.4 reads as 2700, and a lone g makes HasRgb true
        // with r left at 0. Null input gives a default state instead of throwing.
        var s = WizProtocol.ParsePilot((Dictionary<string, object>)MiniJson.Parse("{\"state\":true,\"g\":9,\"temp\":2700.4,\"mac\":\"ab\"}")!);
        Assert.Equal((true, 100, 2700, true, 0, 9, "ab"), (s.On, s.Dimming, s.Temp, s.HasRgb, s.R, s.G, s.Mac));
        Assert.False(WizProtocol.ParsePilot(null!).HasRgb);
    }

    [Fact]
    public void MiniJsonReadsNestedValuesEscapesAndNumbers()
    {
        var o = MiniJson.AsObject(MiniJson.Parse(" {\"a\": [1, -2.5e1, true, null, {\"b\": \"x\\\"\\u00e9\\n\"}], \"c\": {}} "));
        var a = (List<object>)o!["a"];
        // Whole numbers come back as long and all others as double, so -2.5e1 reads as -25.0.
        Assert.Equal(new object?[] { 1L, -25.0, true, null }, a.Take(4));
        Assert.Equal("x\"é\n", MiniJson.GetString(MiniJson.AsObject(a[4]), "b"));
        Assert.Empty(MiniJson.AsObject(o["c"])!);
        // A missing key and a null object both give the default that is passed in.
        Assert.Equal(3, MiniJson.GetInt(o, "missing", 3));
        Assert.Equal(7, MiniJson.GetBool(null, "a", true) ? 7 : 0);
    }

    [Fact]
    public void MiniJsonGivesNullForMalformedText()
    {
        // Trailing text, a trailing comma, an unknown escape, an unquoted key and a lone minus
        // each give null instead of an exception.
        foreach (var text in new[] { "", "{", "{\"a\":}", "[1,]", "{\"a\":1} x", "tru", "\"\\q\"", "{a:1}", "-" })
            Assert.Null(MiniJson.Parse(text));
    }

    [Fact]
    public void MiniJsonWritesWhatItReads()
    {
        string text = "{\"id\":101,\"f\":0.5,\"s\":\"a\\\"b\\\\c\\u0001\",\"l\":[true,false,null]}";
        // Writing keeps the key order and the number forms, and escapes the quote, the backslash
        // and the control character as they were read.
        Assert.Equal(text, MiniJson.Write(MiniJson.Parse(text)));
    }

    [Fact]
    public void TheProtocolReadsSetsAndNamesALightAndReportsRefusalAndSilence()
    {
        // WizBulb echoes the MAC as it was given, and GetPilot keeps its colons and capitals.
        using var bulb = new WizBulb("127.0.0.121", Host.Colour, "A8:BB:50:00:01:21");
        var s = WizProtocol.GetPilot("127.0.0.121");
        Assert.Equal((true, "A8:BB:50:00:01:21"), (s.On, s.Mac));
        Assert.Equal(Host.Colour, WizProtocol.GetModuleName("127.0.0.121"));

        WizProtocol.SetPilot("127.0.0.121", WizProtocol.Params("dimming", 20));
        Assert.Equal(20, WizProtocol.GetPilot("127.0.0.121").Dimming);
        // Dimming 5 is below WizBulb's lower limit of 10, so its error reply surfaces as a
        // WizException that carries the error object.
        var refused = Assert.Throws<WizException>(() => WizProtocol.SetPilot("127.0.0.121", WizProtocol.Params("dimming", 5)));
        Assert.StartsWith("light refused: {\"code\":", refused.Message);

        // Nothing listens on .122: GetPilot throws, while GetModuleName answers with an empty
        // string.
        Assert.Equal("no answer from 127.0.0.122", Assert.Throws<WizException>(() => WizProtocol.GetPilot("127.0.0.122")).Message);
        Assert.Equal("", WizProtocol.GetModuleName("127.0.0.122"));
    }

    [Fact]
    public void HueAndSaturationConvertToColourAndBack()
    {
        // Hue 0.5 is 180 degrees, which is cyan. Saturation 0 gives white whatever the hue, here
        // 1.0.
        WizNativeLight.HsToRgb(0.5, 1, out int r, out int g, out int b);
        Assert.Equal((0, 255, 255), (r, g, b));
        WizNativeLight.HsToRgb(1.0, 0, out r, out g, out b);
        Assert.Equal((255, 255, 255), (r, g, b));

        // For 255, 0, 128 red is the maximum and the spread is 255: (0 - 128) / 255 = -0.502, plus
        // 6 gives 5.498, and over 6 gives 0.916. Black has no spread and gives 0, 0.
        WizNativeLight.RgbToHs(255, 0, 128, out double h, out double s);
        Assert.Equal((0.916, 1.0), (Math.Round(h, 3), s));
        WizNativeLight.RgbToHs(0, 0, 0, out h, out s);
        Assert.Equal((0.0, 0.0), (h, s));
    }

    [Fact]
    public void SetBrightnessTurnsOffAtZeroAndKeepsTenToAHundred()
    {
        // Zero turns the light off and clears Dimming. 0.05, that is 5%, is raised to 10 with the
        // power on, and 1.5 is kept to 100.
        var a = new WizAction { Dimming = 70 };
        WizNativeLight.SetBrightness(a, 0);
        Assert.Equal((false, (int?)null), (a.Power, a.Dimming));
        WizNativeLight.SetBrightness(a, 0.05);
        Assert.Equal((true, (int?)10), (a.Power, a.Dimming));
        WizNativeLight.SetBrightness(a, 1.5);
        Assert.Equal(100, a.Dimming);
    }

    [Fact]
    public void EventIdsAreSanitizedAndAKeyIsRegisteredOnce()
    {
        // Lower case, with the space turned into an underscore; null gives an empty string.
        Assert.Equal("went_offline", WizEventSet.Sanitize("Went Offline"));
        Assert.Equal("", WizEventSet.Sanitize(null!));

        var ids = new List<string>();
        var set = new WizEventSet((id, e) => ids.Add(id), (id, c) => ids.Add(id));
        // The first Ensure registers the event and its test command and returns true. The same key
        // again returns false and registers nothing, whatever its label.
        Assert.True(set.Ensure("Went Offline", "Went Offline"));
        Assert.False(set.Ensure("Went Offline", "Again"));
        Assert.Equal(new[] { "evt:went_offline", "test:went_offline" }, ids);
    }

    [Fact]
    public void PollSecondsBelowThreeIsKeptToThree()
    {
        using var bulb = new WizBulb("127.0.0.131", Host.White, "a8bb50000131");
        Host.With(p =>
        {
            var tile = Host.Sub(p, "wiz_a8bb50000131");
            Host.WaitFor(() => (bool)Host.Prop(tile, "onlineIndicator:isOnline"), "the first poll");
            // PollSeconds=1 is raised to 3, so the five seconds see one or two polls instead of
            // about five.
            int asked = bulb.Requests;
            Thread.Sleep(5000);
            Assert.InRange(bulb.Requests - asked, 1, 2);
        }, "LightAddresses=127.0.0.131", "PollSeconds=1");
    }
}
