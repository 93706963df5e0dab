// Stand-in for the host framework's common models (IDEA.CommonModels*): the host is not served by
// any registry, so this holds only the types and members that src/ and its host calls use.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IDEA.CommonModels
{
    /// <summary>
    /// Kinds of hardware device the host knows.
    /// </summary>
    public enum HardwareDeviceType
    {
        SystemSophia,
    }
}

namespace IDEA.CommonModels.Connection
{
    /// <summary>
    /// Serial (RS-232) connection settings of a device.
    /// </summary>
    public class Rs232ConnectionDescriptor
    {
        public string COMPort { get; set; } = string.Empty;

        public int Baudrate { get; set; }
    }
}

namespace IDEA.CommonModels.Interfaces
{
    using IDEA.CommonModels.Connection;

    /// <summary>
    /// The saved form of a device descriptor, as the hardware configuration holds it.
    /// </summary>
    public interface IHardwareSerializableDescriptor
    {
        string? Name { get; }

        bool Enabled { get; }

        HardwareDeviceType DeviceType { get; }

        Rs232ConnectionDescriptor Connection { get; }

        /// <summary>
        /// Device-specific values by key, each kept as JSON.
        /// </summary>
        Dictionary<string, JToken?> Data { get; }
    }

    /// <summary>
    /// A saved device descriptor as read back from the hardware configuration's JSON.
    /// </summary>
    public class HardwareSerializableDescriptor : IHardwareSerializableDescriptor
    {
        public string? Name { get; set; }

        public bool Enabled { get; set; }

        public HardwareDeviceType DeviceType { get; set; }

        public Rs232ConnectionDescriptor Connection { get; set; } = new Rs232ConnectionDescriptor();

        public Dictionary<string, JToken?> Data { get; set; } = new Dictionary<string, JToken?>();
    }
}
