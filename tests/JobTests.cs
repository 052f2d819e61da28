/*
 * Each test starts the driver through Host.With with name=value settings and creates WizBulb
 * lights on 127.0.0.x addresses that no other test uses, so no test answers for another. It then
 * watches the result through sub-devices, properties, events and the managed device list. Changes
 * made straight to a light with WizProtocol reach the driver only by polling, so checks wait with
 * Host.WaitFor instead of asserting at once. Because the licence is refused, tile commands leave
 * the light unchanged, and native lights show a requested level only until polling restores the
 * light's own.
 */
using GalroRen;
using Xunit;
using Act = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

// One test a job, through the entry class with the SDK stand-in as the host, WiZ light stand-ins on
// 127.0.0.x and the licence server stand-in, which refuses the licence.
public class JobTests
{
    [Fact]
    public void StartCreatesThePlatformWithItsFiveItemsAndWritesTheUsageLine()
    {
        IEnumerable<string>? items = null;
        // Capture wraps With so that the usage line written while the driver starts is caught;
        // items is set inside the lambda and read after it.
        string output = Host.Capture(() => Host.With(p => items = p.ConfigurationController.Definition.Items.Select(i => i.Id).ToList()));

        Assert.Equal(new[] { "LightAddresses", "ScanRanges", "PollSeconds", "NativeLights", "HideTiles" }, items);
        Assert.Contains("Started, version " + Host.Version, output);
    }

    [Fact]
    public void LightAddressesGiveATileForEachLightTheStatusTileAndTheDeviceList()
    {
        using var a = new WizBulb("127.0.0.21", Host.Colour, "a8bb50000021");
        using var b = new WizBulb("127.0.0.22", Host.White, "a8bb50000022");
        Host.With(p =>
        {
            Host.Sub(p, "wiz_a8bb50000021");
            Host.Sub(p, "wiz_a8bb50000022_light");
            // Five entries: for each light a tile and a native light, whose id adds _light, plus
            // the status tile wiz_licence. The list fills in as lights are found, so the test
            // waits for it.
            Host.WaitFor(() => Host.Devices(p)?.Count == 5, "the device list");

            var devices = Host.Devices(p);
            Assert.Equal(new[] { "wiz_a8bb50000021", "wiz_a8bb50000021_light", "wiz_a8bb50000022", "wiz_a8bb50000022_light", "wiz_licence" },
                devices.Keys.OrderBy(k => k));
            // The white light's native light is named by its address and listed as a light, while
            // its tile is in Other.
            Assert.Equal("Light at 127.0.0.22", devices["wiz_a8bb50000022_light"].SerialNumber);
            Assert.Equal(Definitions.DeviceUxCategory.Light, devices["wiz_a8bb50000022_light"].UxCategory);
            Assert.Equal(Definitions.DeviceUxCategory.Other, devices["wiz_a8bb50000022"].UxCategory);
        }, "LightAddresses=127.0.0.21,127.0.0.22");
    }

    [Fact]
    public void ScanRangesFindTheLightsWithNoAddressGiven()
    {
        using var a = new WizBulb("127.0.0.31", Host.Colour, "a8bb50000031");
        using var b = new WizBulb("127.0.0.32", Host.White, "a8bb50000032");
        Host.With(p =>
        {
            Host.Sub(p, "wiz_a8bb50000031");
            Host.Sub(p, "wiz_a8bb50000032");
        }, "ScanRanges=127.0.0.30-33");
    }

    [Fact]
    public void PollingFollowsTheLightAndReadsOfflineAfterTwoMisses()
    {
        using var bulb = new WizBulb("127.0.0.41", Host.Colour, "a8bb50000041");
        Host.With(p =>
        {
            var tile = Host.Sub(p, "wiz_a8bb50000041");
            // Sent to the light directly, so the tile can learn of it only by polling, which
            // PollSeconds=3 keeps short.
            WizProtocol.SetPilot("127.0.0.41", WizProtocol.Params("state", true, "dimming", 50, "temp", 2700));
            Host.WaitFor(() => (string)Host.Prop(tile, "mainStatus") == "On · 50% · 2700K | " + Host.LockedNote, "the polled state");

            // Disposing closes the socket, so WizBulb's Receive throws, its thread returns and
            // every later poll goes unanswered.
            bulb.Dispose();
            Host.WaitFor(() => (string)Host.Prop(tile, "mainStatus") == "Offline | Offline: no answer from 127.0.0.41", "Offline");
            Assert.False((bool)Host.Prop(tile, "onlineIndicator:isOnline"));
        }, "LightAddresses=127.0.0.41", "PollSeconds=3");
    }

    [Fact]
    public void TriggersFollowPowerAndTheLinkAndTheirTestCommands()
    {
        // Not in a using because it is replaced partway through; the last instance is disposed
        // after With.
        var bulb = new WizBulb("127.0.0.51", Host.Colour, "a8bb50000051");
        var events = new List<string>();
        Host.With(p =>
        {
            var tile = Host.Sub(p, "wiz_a8bb50000051");
            // Events arrive on other threads, hence the lock.
            tile.Entity.EventRaised += id => { lock (events) events.Add(id); };
            Host.WaitFor(() => (bool)Host.Prop(tile, "onlineIndicator:isOnline"), "the first poll");

            WizProtocol.SetPilot("127.0.0.51", WizProtocol.Params("state", false));
            Host.WaitFor(() => events.Contains("evt:off"), "evt:off");

            // The test command raises evt:offline at once while the light is still answering. The
            // list is then cleared so that the real sequence can be checked on its own.
            Assert.Equal("Completed", tile.Entity.RunCommand("test:offline", new Dictionary<string, string>()).ToString());
            Assert.Contains("evt:offline", events);
            lock (events) events.Clear();

            bulb.Dispose();
            Host.WaitFor(() => events.Contains("evt:offline"), "evt:offline");
            // A new WizBulb starts on, at 100% and 2700K, so after the earlier off the driver sees
            // the power return; the expected order is evt:offline, evt:on, evt:online.
            bulb = new WizBulb("127.0.0.51", Host.Colour, "a8bb50000051");
            Host.WaitFor(() => events.Contains("evt:online"), "evt:online");
            Assert.Equal(new[] { "evt:offline", "evt:on", "evt:online" }, events);
        }, "LightAddresses=127.0.0.51", "PollSeconds=3");
        bulb.Dispose();
    }

    [Fact]
    public void TileCommandsAreRefusedWithTheLockedNoteAndLeaveTheLightAsItWas()
    {
        using var bulb = new WizBulb("127.0.0.61", Host.Colour, "a8bb50000061");
        // Read before the driver starts, to compare with the light after the refused commands.
        var before = WizProtocol.GetPilot("127.0.0.61");
        var notes = new List<string>();
        Host.With(p =>
        {
            var tile = Host.Sub(p, "wiz_a8bb50000061");
            Host.WaitFor(() => (bool)Host.Prop(tile, "onlineIndicator:isOnline"), "the first poll");
            Assert.Equal("On · 100% · 2700K | " + Host.LockedNote, Host.Prop(tile, "mainStatus"));
            // Subscribed after the first poll, so only the lastResult changes from the two
            // commands are recorded.
            tile.Entity.PropertyChanged += (id, v) => { if (id == "lastResult") lock (notes) notes.Add(v.GetValue<string>()); };

            Assert.Equal("Completed", tile.Entity.RunCommand("off", new Dictionary<string, string>()).ToString());
            Assert.Equal("Completed", tile.Entity.RunCommand("extension:doCommand",
                new Dictionary<string, string> { ["commandId"] = "level25" }).ToString());

            // Each command shows "sending" and then the locked note, yet RunCommand still reports
            // Completed.
            Assert.Equal(new[] { "sending", Host.LockedNote, "sending", Host.LockedNote }, notes);
            Assert.Equal(Host.LockedNote, Host.Prop(tile, "lastResult"));
            var after = WizProtocol.GetPilot("127.0.0.61");
            Assert.Equal((before.On, before.Dimming), (after.On, after.Dimming));
        }, "LightAddresses=127.0.0.61");
    }

    [Fact]
    public void TileOptionsChangeTheUiDefinitionAndTheIcon()
    {
        using var bulb = new WizBulb("127.0.0.71", Host.Colour, "a8bb50000071");
        Host.With(p =>
        {
            var tile = Host.Sub(p, "wiz_a8bb50000071");
            Assert.Contains("action=\"command:toggle\"", (string)Host.Prop(tile, "extension:uiDefinition"));

            // Set on the tile's own configuration: TileClickable=false removes the toggle action
            // and TileLabel fills the subheader.
            Host.Configure(tile, Act.Set, "ShowInHome=true", "TileClickable=false", "TileIcon=icLightBulb", "TileLabel=Kitchen");

            var ui = (string)Host.Prop(tile, "extension:uiDefinition");
            Assert.Contains("showinhomepage=\"#true\"", ui);
            Assert.DoesNotContain("action=\"command:toggle\"", ui);
            Assert.Contains("<subheader id=\"hdrLabel\" label=\"Kitchen\"/>", ui);
            Assert.Equal("icLightBulb", Host.Prop(tile, "mainIcon"));
        }, "LightAddresses=127.0.0.71");
    }

    [Fact]
    public void NativeLightsFollowTheirModuleAndPollingAndSendThroughTheGate()
    {
        using var colour = new WizBulb("127.0.0.81", Host.Colour, "a8bb50000081");
        using var white = new WizBulb("127.0.0.82", Host.White, "a8bb50000082");
        Host.With(p =>
        {
            var rgb = Host.Sub(p, "wiz_a8bb50000081_light");
            var tw = Host.Sub(p, "wiz_a8bb50000082_light");
            // The colour module gets lightColor and an emulated Kelvin in place of
            // lightColorTemperature. The white module has no lightColor, so reading the missing
            // property throws.
            Host.WaitFor(() => (long)Host.Prop(rgb, "lightEmulatedColorTemperature:level") == 2700, "the emulated Kelvin");
            Assert.Throws<KeyNotFoundException>(() => Host.Prop(rgb, "lightColorTemperature:level"));
            Assert.Throws<KeyNotFoundException>(() => Host.Prop(tw, "lightColor:hue"));

            WizProtocol.SetPilot("127.0.0.82", WizProtocol.Params("dimming", 40, "temp", 4000));
            WizProtocol.SetPilot("127.0.0.81", WizProtocol.Params("r", 0, "g", 0, "b", 255));
            // Dimming 40 reads as 0.4. Blue (0, 0, 255) reads as hue 2/3, that is 240 of 360
            // degrees, at saturation 1. WizBulb drops temp when a colour is set, so the emulated
            // Kelvin falls to 0.
            Host.WaitFor(() => (long)Host.Prop(tw, "lightColorTemperature:level") == 4000 && (double)Host.Prop(tw, "lightDimmer:level") == 0.4,
                "the tunable white levels");
            Host.WaitFor(() => Math.Abs((double)Host.Prop(rgb, "lightColor:hue") - 2.0 / 3) < 0.001 && (double)Host.Prop(rgb, "lightColor:saturation") == 1
                && (long)Host.Prop(rgb, "lightEmulatedColorTemperature:level") == 0,
                "the colour levels");

            rgb.Entity.RunCommand("lightDimmer:setLevel", new Dictionary<string, string> { ["level"] = "0.3" });
            Assert.Equal(0.3, Host.Prop(rgb, "lightDimmer:level"));
            // Refused by the gate, so once the feedback hold ends the poll shows the light's own level.
            Host.WaitFor(() => (double)Host.Prop(rgb, "lightDimmer:level") == 1, "the polled level");
            // WizBulb still holds 100, so the level never reached it.
            Assert.Equal(100, WizProtocol.GetPilot("127.0.0.81").Dimming);
        }, "LightAddresses=127.0.0.81,127.0.0.82", "PollSeconds=3");
    }

    [Fact]
    public void HideTilesAndNativeLightsOffChangeTheListAndTheSubDevices()
    {
        using var bulb = new WizBulb("127.0.0.91", Host.White, "a8bb50000091");
        Host.With(p =>
        {
            Host.Sub(p, "wiz_a8bb50000091_light");

            // HideTiles takes the tiles off the list but keeps their sub-devices.
            Host.Configure(p, Act.Apply, "HideTiles=true");
            Assert.Equal(new[] { "wiz_a8bb50000091_light", "wiz_licence" }, Host.Devices(p).Keys.OrderBy(k => k));
            Assert.True(p.Entity.SubControllers.ContainsKey("wiz_a8bb50000091"));

            // Without a native light the tile is listed again, now in the Light category instead
            // of Other.
            Host.Configure(p, Act.Apply, "NativeLights=0");
            Assert.False(p.Entity.SubControllers.ContainsKey("wiz_a8bb50000091_light"));
            var devices = Host.Devices(p);
            Assert.Equal(new[] { "wiz_a8bb50000091", "wiz_licence" }, devices.Keys.OrderBy(k => k));
            Assert.Equal(Definitions.DeviceUxCategory.Light, devices["wiz_a8bb50000091"].UxCategory);
        }, "LightAddresses=127.0.0.91");
    }

    [Fact]
    public void StatusTileShowsTheLightsTheLastSearchAndTheRefusedLicence()
    {
        using var a = new WizBulb("127.0.0.101", Host.Colour, "a8bb50000101");
        using var b = new WizBulb("127.0.0.102", Host.White, "a8bb50000102");
        Host.With(p =>
        {
            var status = Host.Sub(p, "wiz_licence");
            Func<string> ui = () => (string)Host.Prop(status, "extension:uiDefinition");
            Host.WaitFor(() => ui().Contains("2 lights, 2 online") && ui().Contains("scan 2 of 2 addresses, typed 0 of 0."), "the range search");

            // A search with nothing to sweep counts none found by the sweep.
            Host.Configure(p, Act.Apply, "ScanRanges=", "LightAddresses=127.0.0.101,127.0.0.102");
            Host.WaitFor(() => ui().Contains("typed 0 of 2."), "the search by address");
            Assert.Contains("line1label=\"Found 2: broadcast 2, scan 0 of 0 addresses, typed 0 of 2.", ui());
            // The refused licence shows on the status tile's two lines and, shortened, in its
            // mainStatus.
            Assert.Contains("line1label=\"Trial ended\" line2label=\"Licence needed from driver-licensing.example\"", ui());
            Assert.Equal("Trial ended | licence needed", Host.Prop(status, "mainStatus"));
        }, "ScanRanges=127.0.0.101-102");
    }

    [Fact]
    public void DisconnectRemovesEverySubDeviceAndDisposeStopsPolling()
    {
        using var bulb = new WizBulb("127.0.0.111", Host.Colour, "a8bb50000111");
        Host.With(p =>
        {
            Host.Sub(p, "wiz_a8bb50000111_light");
            // Disconnect empties both the sub-devices and the device list at once, with no wait.
            Host.Configure(p, Act.DisconnectDeviceInStep);
            Assert.Empty(p.Entity.SubControllers);
            Assert.Empty(Host.Devices(p));

            // Apply with no pairs brings the light back, so the earlier LightAddresses setting
            // outlived the disconnect.
            Host.Configure(p, Act.Apply);
            var tile = Host.Sub(p, "wiz_a8bb50000111");
            Host.WaitFor(() => (bool)Host.Prop(tile, "onlineIndicator:isOnline"), "the first poll");
            p.Entity.Dispose();
            // The first second lets a poll already under way finish. The next four seconds exceed
            // the three-second interval, so any polling still running would raise Requests.
            Thread.Sleep(1000);
            int asked = bulb.Requests;
            Thread.Sleep(4000);
            Assert.Equal(asked, bulb.Requests);
        }, "LightAddresses=127.0.0.111", "PollSeconds=3");
    }

    [Fact]
    public void ANewerVersionGivesTheUpdateNoticeAndTheSameVersionNone()
    {
        var (newer, url) = Host.StartServer("99.0.0.0");
        using (newer)
        {
            // The driver is disposed inside Capture, so the notice must be written during Start.
            // Start(url) leaves FF_SERVER on this server until the next Start.
            Assert.Contains("Update available: version 99.0.0.0 (running " + Host.Version + ")", Host.Capture(() => Host.Start(url).Entity.Dispose()));
        }
        // Start with no argument points FF_SERVER back at the shared server, whose version
        // matches, so no notice is written.
        Assert.DoesNotContain("Update available", Host.Capture(() => Host.Start().Entity.Dispose()));
    }
}
