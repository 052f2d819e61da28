// Stands in for the Crestron Home drivers SDK: the attributes that mark entity data types, properties,
// commands and command parameters.
using System;
using Crestron.DeviceDrivers.EntityModel;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    public sealed class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
        public string RangeProperty { get; set; }
        public string RelativeRangeProperty { get; set; }
        public string Units { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public double RangeMinimum { get; set; }
        public double RangeMaximum { get; set; }
        public double RangeStepSize { get; set; }
        public string RangeProperty { get; set; }
        public string Units { get; set; }
    }
}
