// Stands in for the Crestron Home drivers SDK: driver creation, resources, configuration
// definitions and controllers, and sub-controllers. Its public members marked "host side" are what
// the processor itself does with them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.DeviceProperties;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;

namespace Crestron.DeviceDrivers.SDK.DeviceProperties
{
    public sealed class DeviceModel { }
}

namespace Crestron.DeviceDrivers.SDK
{
    // Host side: what a driver's entry class implements; the host hands over the platform it gets.
    public interface IPlatformDriver
    {
        ConfigurableDriverEntity CreatePlatform(DriverControllerCreationArgs args, DriverImplementationResources resources);
    }

    public sealed class DriverControllerCreationArgs
    {
        public Action<string> Logger { get; set; }
    }

    public sealed class DriverImplementationResources
    {
        // Host side: reads the driver's configuration definition from its JSON data file.
        public DriverImplementationResources(string configurationFile)
        {
            Configuration = JsonConvert.DeserializeObject<ConfigurationStepsDefinition>(File.ReadAllText(configurationFile));
        }

        internal ConfigurationStepsDefinition Configuration { get; private set; }
    }

    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string id, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configurationController)
        {
            Id = id;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string Id { get; private set; }
        public ReflectedAttributeDriverEntity Entity { get; private set; }
        public DataDrivenConfigurationController ConfigurationController { get; private set; }
    }

    public sealed class ConfigurationItemDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public bool Persistent { get; set; }
        public string DefaultValue { get; set; }
        public string CurrentValue { get; set; }
        public string UsageContext { get; set; }
        public string ValueType { get; set; }
    }

    public sealed class ConfigurationStepDefinition
    {
        public string StepId { get; set; }
        public List<string> Items { get; set; }
        public string NextStep { get; set; }
    }

    public sealed class ConfigurationStepsDefinition
    {
        public List<ConfigurationItemDefinition> Items { get; set; }
        public List<ConfigurationStepDefinition> Steps { get; set; }
        public string FirstStep { get; set; }
    }

    public sealed class ConfigurationItemErrors { }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        public DataDrivenConfigurationControllerArgs(DeviceModel deviceModel, string controllerId, ConfigurationStepsDefinition definition,
            object storedValues, object transport, object strings, Action<string> logger)
        {
            DeviceModel = deviceModel;
            Definition = definition;
            Logger = logger;
        }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs(new DeviceModel(), controllerId, resources.Configuration, null, null, null, args.Logger);
        }

        public DeviceModel DeviceModel { get; private set; }
        public Action<string> Logger { get; private set; }
        internal ConfigurationStepsDefinition Definition { get; private set; }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply, ConnectDeviceInStep, DisconnectDeviceInStep, Assign, Set }

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            Definition = args.Definition;
        }

        // Host side: the items and steps offered to the installer.
        public ConfigurationStepsDefinition Definition { get; private set; }

        // Host side: applies Key=Value text, converted by each item's ValueType. Items not named keep
        // their current values, which start as the defaults.
        public ConfigurationItemErrors Apply(ApplyConfigurationAction action, IDictionary<string, string> text)
        {
            foreach (var key in text.Keys)
            {
                if (!Definition.Items.Exists(i => i.Id == key)) throw new ArgumentException("no configuration item " + key);
            }
            var values = new Dictionary<string, DriverEntityValue?>();
            foreach (var item in Definition.Items)
            {
                string t;
                if (!text.TryGetValue(item.Id, out t)) t = item.CurrentValue ?? item.DefaultValue;
                values[item.Id] = item.ValueType == "Boolean" ? new DriverEntityValue(bool.Parse(t))
                    : item.ValueType == "Integer" ? new DriverEntityValue(long.Parse(t, CultureInfo.InvariantCulture))
                    : new DriverEntityValue(t);
            }
            var errors = ApplyConfiguration(action, Definition.FirstStep, values);
            foreach (var item in Definition.Items)
            {
                string t;
                if (text.TryGetValue(item.Id, out t)) item.CurrentValue = t;
            }
            return errors;
        }

        protected abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> applyConfiguration,
            object setDeviceImplementation = null, object setTransportImplementation = null)
            : base(args)
        {
            _apply = applyConfiguration;
        }

        protected override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }
}
