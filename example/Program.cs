// Does Crestron Home's part for the driver and no more: loads its configuration definition, creates
// it through its entry class, and takes typed commands on standard input.
using Crestron.DeviceDrivers.SDK;
using GalroRen;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

// The configuration definition is read from WizConfiguration.json beside the executable. A missing
// or unreadable file stops the program before the command prompt appears.
var resources = new DriverImplementationResources(Path.Combine(AppContext.BaseDirectory, "WizConfiguration.json"));
// Driver log lines go straight to the console through the Logger delegate.
var platform = new WizDriver().CreatePlatform(new DriverControllerCreationArgs { Logger = Console.WriteLine }, resources);
// Subscribing before the first command means sub-devices that the driver adds during configuration
// are watched too, because Watch subscribes to each one it is told of.
Watch(platform);
Console.WriteLine("commands: config [ID] Key=Value..., list, show ID, run ID COMMAND [name=value...], disconnect, quit");

// These are the property ids that show tries. When an entity lacks one, GetProperty throws
// KeyNotFoundException and that id is left out of the output.
string[] shown = { "mainTitle", "mainStatus", "mainIcon", "lastResult", "onlineIndicator:isOnline", "lightDimmer:level",
    "lightColorTemperature:level", "lightEmulatedColorTemperature:level", "lightColor:hue", "lightColor:saturation", "extension:uiDefinition" };
string line;
// End of input ends the loop the same way quit does, and the platform is then disposed after the
// loop.
while ((line = Console.ReadLine()) != null)
{
    // Words are split on spaces, so a value can never contain a space itself.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "config":
                // Without an id, the driver's own configuration is applied; with one, a sub-device's is set.
                bool own = words.Length == 1 || words[1].Contains('=');
                // For example, config Name=x applies the platform's own configuration, reading
                // pairs from word 1. By contrast, config bulb Name=x sets the configuration of
                // sub-device bulb, reading pairs from word 2.
                var target = own ? platform : Sub(words[1]);
                if (target.ConfigurationController == null) { Console.WriteLine(target.Id + " has no configuration"); break; }
                // An unknown key, or text that doesn't fit an item's type, throws here, and the
                // catch below prints it.
                target.ConfigurationController.Apply(own ? Action.Apply : Action.Set, Pairs(words, own ? 1 : 2));
                Console.WriteLine(target.Id + ": configured");
                break;
            case "list":
                // The platform publishes its sub-devices as a property, and a null value lists
                // nothing.
                var devices = (IDictionary<string, Definitions.PlatformManagedDevice>)platform.Entity.GetProperty("platform:managedDevices");
                foreach (var d in devices ?? new Dictionary<string, Definitions.PlatformManagedDevice>())
                    Console.WriteLine(d.Key + " | " + d.Value.Name + " | " + d.Value.UxCategory + " | " + d.Value.SerialNumber);
                break;
            case "show":
                var entity = Sub(words[1]).Entity;
                foreach (var id in shown)
                {
                    // Each id is read on its own, so one missing property doesn't hide the rest.
                    try { Console.WriteLine(id + " = " + entity.GetProperty(id)); }
                    catch (KeyNotFoundException) { }
                }
                break;
            case "run":
                // Values start at word 3. For example, run bulb setLevel level=50 hands level as
                // the text 50 to command setLevel of sub-device bulb, and the returned result is
                // printed.
                Console.WriteLine(words[1] + " " + words[2] + ": " + Sub(words[1]).Entity.RunCommand(words[2], Pairs(words, 3)));
                break;
            case "disconnect":
                // No values are sent, so the controller fills every item from its current or
                // default value.
                platform.ConfigurationController.Apply(Action.DisconnectDeviceInStep, new Dictionary<string, string>());
                break;
            case "quit":
                // Returning here skips the Dispose after the loop, so the platform is disposed
                // exactly once.
                platform.Entity.Dispose();
                return;
            default:
                Console.WriteLine("unknown command " + words[0]);
                break;
        }
    }
    catch (Exception e) when (e is KeyNotFoundException || e is ArgumentException || e is FormatException || e is IndexOutOfRangeException
        || e is System.Reflection.TargetInvocationException)
    {
        // Only input mistakes and failures inside a reflected command are caught; any other
        // exception ends the program. For a TargetInvocationException, the message printed is that
        // of the invoked method's own inner exception.
        Console.WriteLine(words[0] + ": " + (e.InnerException ?? e).Message);
    }
}
platform.Entity.Dispose();

ConfigurableDriverEntity Sub(string id)
{
    // Looks the id up in a copy of the current sub-devices. An unknown id throws, and the command
    // loop reports it.
    return platform.Entity.SubControllers.TryGetValue(id, out var d) ? d : throw new KeyNotFoundException("no sub-device " + id);
}

// Splits each word from index from onward at its first '='. So a=b=c gives name a with value b=c,
// and a repeated name keeps its last value. A word with an empty name, such as =5, or with no '='
// at all throws.
static Dictionary<string, string> Pairs(string[] words, int from)
{
    var pairs = new Dictionary<string, string>();
    foreach (var w in words.Skip(from))
    {
        int eq = w.IndexOf('=');
        if (eq <= 0) throw new ArgumentException("expected Name=Value, not " + w);
        pairs[w.Substring(0, eq)] = w.Substring(eq + 1);
    }
    return pairs;
}

// Prints what the driver tells the host: property changes, raised events, definition changes and
// sub-devices added and removed.
static void Watch(ConfigurableDriverEntity d)
{
    d.Entity.PropertyChanged += (id, v) =>
    {
        object o = v.GetValue<object>();
        // The UI definition is shown only by its length and collections only by their count, which
        // keeps each printed line short.
        string shown = id == "extension:uiDefinition" ? "(" + ((string)o)?.Length + " characters)"
            : o is System.Collections.ICollection c ? "(" + c.Count + " entries)" : o + "";
        Console.WriteLine(d.Id + ": " + id + " = " + shown);
    };
    d.Entity.EventRaised += id => Console.WriteLine(d.Id + ": event " + id);
    d.Entity.DefinitionChanged += () => Console.WriteLine(d.Id + ": definition changed");
    // Added sub-devices are watched in turn, so their changes print too; removed ones arrive as
    // ids only.
    d.Entity.SubControllersChanged += (added, removed) =>
    {
        foreach (var a in added) { Console.WriteLine("added " + a.Id); Watch(a); }
        foreach (var r in removed) Console.WriteLine("removed " + r);
    };
}
