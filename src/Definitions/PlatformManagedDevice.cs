/*
 * Carries a managed device's UX category, name, manufacturer, model and serial number as a
 * platform entity data type, each value published through an attributed property.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Definitions
{
    /// <summary>
    /// A device managed by the platform: its UX category, name, manufacturer, model and serial number.
    /// </summary>
    [EntityDataTypeAttribute(Id = "platform:ManagedDevice")]
    public class PlatformManagedDevice
    {
        /// <summary>
        /// Stores each argument as given, with no null or empty checks. The setters are private, so
        /// the values stay fixed after construction unless this class changes them.
        /// </summary>
        public PlatformManagedDevice(
            DeviceUxCategory uxCategory,
            string name,
            string manufacturer,
            string model,
            string serialNumber)
        {
            UxCategory = uxCategory;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
        }

        [EntityPropertyAttribute]
        public DeviceUxCategory UxCategory { get; private set; }

        [EntityPropertyAttribute]
        public string Name { get; private set; }

        [EntityPropertyAttribute]
        public string Manufacturer { get; private set; }

        [EntityPropertyAttribute]
        public string Model { get; private set; }

        [EntityPropertyAttribute]
        public string SerialNumber { get; private set; }
    }
}
