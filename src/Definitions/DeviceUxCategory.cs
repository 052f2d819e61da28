using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Definitions
{
    /// <summary>
    /// The UX category a managed device is listed under: a light, or any other device.
    /// </summary>
    [EntityDataTypeAttribute(Id = "platform:DeviceUxCategory")]
    public enum DeviceUxCategory
    {
        Other,
        Light
    }
}
