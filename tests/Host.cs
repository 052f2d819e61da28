/*
 * Starts the driver through WizDriver with its configuration file, applies name=value settings,
 * waits for sub-devices and conditions, and captures console output for the tests. Server starts
 * one licence server once for the whole run. Every Start sets FF_SERVER before it creates the
 * driver, so a later Start with no argument goes back to that shared server. Test parallelism is
 * turned off for the assembly because FF_SERVER and Console.Out are shared by the whole process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Crestron.DeviceDrivers.SDK;
using GalroRen;
using Xunit;
using Act = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays the host for the tests: the driver through its entry class, with the licence server
// stand-in on 127.0.0.1 (FF_SERVER) answering the version that the driver runs.
static class Host
{
    public const string Colour = "ESP01_SHRGB1C_31";
    public const string White = "ESP01_SHTW1C_31";
    public const string LockedNote = "Trial ended: licence needed (driver-licensing.example)";
    public static readonly string Version = typeof(WizDriver).Assembly.GetName().Version!.ToString();
    public static readonly string Server = StartServer(Version).Url;

    public static (LicenceServer Server, string Url) StartServer(string version)
    {
        // Binding to port 0 lets the system pick a free port, which is then released for
        // LicenceServer to listen on.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return (new LicenceServer(port, version), "http://127.0.0.1:" + port + "/");
    }

    public static ConfigurableDriverEntity Start(string? server = null)
    {
        // Null selects the shared server; the variable is set before the driver is created.
        Environment.SetEnvironmentVariable("FF_SERVER", server ?? Server);
        var resources = new DriverImplementationResources(Path.Combine(AppContext.BaseDirectory, "WizConfiguration.json"));
        return new WizDriver().CreatePlatform(new DriverControllerCreationArgs(), resources);
    }

    // Starts the driver, applies the pairs, and disposes of it after the body.
    public static void With(Action<ConfigurableDriverEntity> body, params string[] pairs)
    {
        var platform = Start();
        try
        {
            Configure(platform, Act.Apply, pairs);
            body(platform);
        }
        finally { platform.Entity.Dispose(); }
    }

    public static void Configure(ConfigurableDriverEntity device, Act action, params string[] pairs)
    {
        // Each pair is split at every '=' and only the first two pieces are used, so "ScanRanges="
        // gives an empty value and "a=b=c" gives "b". A pair with no '=' throws, and so does a
        // repeated name.
        device.ConfigurationController.Apply(action, pairs.ToDictionary(p => p.Split('=')[0], p => p.Split('=')[1]));
    }

    public static ConfigurableDriverEntity Sub(ConfigurableDriverEntity platform, string id, int seconds = 30)
    {
        ConfigurableDriverEntity? found = null;
        // The lambda writes found on each try, so the try that succeeds leaves it set when WaitFor
        // returns; a timeout fails the test before found! is read.
        WaitFor(() => platform.Entity.SubControllers.TryGetValue(id, out found), "sub-device " + id, seconds);
        return found!;
    }

    public static object Prop(ConfigurableDriverEntity device, string id) => device.Entity.GetProperty(id);

    public static IDictionary<string, Definitions.PlatformManagedDevice> Devices(ConfigurableDriverEntity platform) =>
        (IDictionary<string, Definitions.PlatformManagedDevice>)Prop(platform, "platform:managedDevices");

    public static void WaitFor(Func<bool> ok, string what, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        // ok runs at least once, so a condition that is already true costs no wait; otherwise it
        // is retried every 100 ms until the Assert fails the test.
        while (!ok())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "waited " + seconds + " s for " + what);
            Thread.Sleep(100);
        }
    }

    // What is written on standard output while the body runs.
    public static string Capture(Action body)
    {
        var was = Console.Out;
        var into = new StringWriter();
        // Synchronized because WizBulb serving threads can write while the body runs; the old
        // writer comes back even if the body throws.
        Console.SetOut(TextWriter.Synchronized(into));
        try { body(); }
        finally { Console.SetOut(was); }
        return into.ToString();
    }
}
