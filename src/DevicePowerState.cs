using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

/// <summary>
/// Device power state: off, on, or one of the two transitions between them.
/// </summary>
[EntityDataTypeAttribute(Id = "devicePower:State")]
public enum DevicePowerState
{
    /// <summary>
    /// Declaration order sets the values 0 to 3; reordering changes them.
    /// </summary>
    Off,
    PoweringOn,
    On,
    PoweringOff
}
