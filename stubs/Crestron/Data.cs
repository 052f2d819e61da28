// Stands in for the Crestron Home drivers SDK: entity values and the definitions of events,
// commands and their results.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel
{
    public enum DriverEntityValueType
    {
        Simple,
        Dictionary
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    // One value: a bool, string, double, long, or a dictionary of entries.
    public struct DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(bool value) { _value = value; }
        public DriverEntityValue(string value) { _value = value; }
        public DriverEntityValue(double value) { _value = value; }
        public DriverEntityValue(long value) { _value = value; }
        public DriverEntityValue(IDictionary<string, DriverEntityValue> entries) { _value = entries; }

        // A number is converted to the kind asked for; GetValue<object>() gives the value as held.
        public T GetValue<T>()
        {
            if (_value is T) return (T)_value;
            return (T)Convert.ChangeType(_value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public sealed class DriverEntityValueRange
    {
        public DriverEntityValueRange(double minimum, double maximum, double stepSize) { }
    }

    public sealed class DriverEntityValueRelativeRange
    {
        public DriverEntityValueRelativeRange(double stepSize) { }
    }

    public sealed class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, string key) { }
    }

    public sealed class DriverEntityPropertyDefinition { }

    public sealed class DriverEntityParameterDefinition { }

    public sealed class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(Dictionary<string, DriverEntityPropertyDefinition> properties, DriverEntityLocalizedString title) { }
    }

    public sealed class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool visible, List<string> tags) { }
    }

    public sealed class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(Dictionary<string, DriverEntityParameterDefinition> parameters,
            object result, object description, DriverEntityLocalizedString title) { }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool visible, bool hidden) { }
    }

    public sealed class DriverEntityCommandResult
    {
        public static readonly DriverEntityCommandResult Completed = new DriverEntityCommandResult("Completed");

        private readonly string _text;

        private DriverEntityCommandResult(string text) { _text = text; }

        // What the host is told when a command cannot run.
        public static DriverEntityCommandResult Failed(string reason) { return new DriverEntityCommandResult("Failed: " + reason); }

        public override string ToString() { return _text; }
    }
}
