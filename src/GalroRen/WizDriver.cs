using Crestron.DeviceDrivers.SDK;

namespace GalroRen
{
    // The entry class the host calls: it creates the platform and hands it over with its configuration.
    public sealed class WizDriver : IPlatformDriver
    {
        public ConfigurableDriverEntity CreatePlatform(DriverControllerCreationArgs args, DriverImplementationResources resources)
        {
            var platform = new WizPlatform(args, resources);
            return new ConfigurableDriverEntity(platform.ControllerId, platform, platform.ConfigurationController);
        }
    }
}
