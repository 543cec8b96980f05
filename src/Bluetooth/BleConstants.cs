/*
 * Holds the GATT service and characteristic UUIDs for the force device, the demo command codes,
 * and the limit on how many AutoCells may be active at once.
 */
using System;

namespace ForceView.Bluetooth
{
    internal static class BleConstants
    {
        public static readonly Guid ForceService = new Guid("2b1f9ba0-9f0f-4c78-9a04-5a93dcb31c21");
        public static readonly Guid ForceCharacteristic = new Guid("2b1f9ba1-9f0f-4c78-9a04-5a93dcb31c21");
        public static readonly Guid CapacityCharacteristic = new Guid("2b1f9ba2-9f0f-4c78-9a04-5a93dcb31c21");
        public static readonly Guid DecimalPointCharacteristic = new Guid("2b1f9ba3-9f0f-4c78-9a04-5a93dcb31c21");
        public static readonly Guid DeviceNameCharacteristic = new Guid("2b1f9ba4-9f0f-4c78-9a04-5a93dcb31c21");
        public static readonly Guid ModeCharacteristic = new Guid("2b1f9ba5-9f0f-4c78-9a04-5a93dcb31c21");
        public static readonly Guid UnitsCharacteristic = new Guid("2b1f9ba6-9f0f-4c78-9a04-5a93dcb31c21");
        public static readonly Guid DemoCommandCharacteristic = new Guid("2b1f9ba7-9f0f-4c78-9a04-5a93dcb31c21");
        public static readonly Guid SerialNumberCharacteristic = new Guid("2b1f9ba8-9f0f-4c78-9a04-5a93dcb31c21");
        public static readonly Guid FirmwareVersionCharacteristic = new Guid("2b1f9ba9-9f0f-4c78-9a04-5a93dcb31c21");

        public const byte DemoCommandClear = 0;
        public const byte DemoCommandPercentX100 = 1;
        /// <summary>
        /// Upper bound of the scaled value that goes with DemoCommandPercentX100; 10000 is the
        /// largest value allowed.
        /// </summary>
        public const ushort DemoMaximumPercentX100 = 10000;
        /// <summary>
        /// BleOrchestrator checks this against both the projected desired set and the live
        /// connection count. Its exception messages spell out "four", so they must be edited if
        /// this value changes.
        /// </summary>
        public const int MaximumActiveAutoCells = 4;
    }
}
