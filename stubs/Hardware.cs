// Stand-in for the host framework's hardware layer (IDEA.Hardware.*): descriptors, devices and
// device services, with only the members that src/ and its host calls use.
using System;
using System.Collections.Generic;
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using Newtonsoft.Json.Linq;

namespace IDEA.Hardware.Descriptors
{
    /// <summary>
    /// Descriptor of a device on a serial connection. Saved as JSON with its public properties;
    /// device-specific values go into <see cref="Data"/>.
    /// </summary>
    public class Rs232DeviceDescriptor : IHardwareSerializableDescriptor
    {
        public string? Name { get; set; }

        public bool Enabled { get; set; } = true;

        public HardwareDeviceType DeviceType { get; }

        public Rs232ConnectionDescriptor Connection { get; set; }

        public Dictionary<string, JToken?> Data { get; }

        public Rs232DeviceDescriptor(Rs232ConnectionDescriptor connection, HardwareDeviceType deviceType)
        {
            Connection = connection;
            DeviceType = deviceType;
            Data = new Dictionary<string, JToken?>();
        }

        /// <summary>
        /// Copies the base fields and the data dictionary of a saved descriptor; the host calls
        /// <see cref="UpdateEditableData"/> afterwards.
        /// </summary>
        public Rs232DeviceDescriptor(IHardwareSerializableDescriptor devDesc)
        {
            Name = devDesc.Name;
            Enabled = devDesc.Enabled;
            DeviceType = devDesc.DeviceType;
            Connection = devDesc.Connection;
            Data = new Dictionary<string, JToken?>(devDesc.Data);
        }

        /// <summary>
        /// Fills the typed properties from <see cref="Data"/> after loading. The base fields are
        /// properties of their own, so the base has nothing to fill.
        /// </summary>
        public virtual void UpdateEditableData()
        {
        }

        /// <summary>
        /// Writes the typed properties into <see cref="Data"/> before saving. The base fields are
        /// saved as they are, so the base has nothing to write.
        /// </summary>
        public virtual void UpdateSerializableData()
        {
        }

        protected bool SetProperty<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            return true;
        }

        /// <summary>
        /// The value saved under the key, or the default of T when the key is absent.
        /// </summary>
        protected T? GetDataValue<T>(string key)
        {
            return Data.TryGetValue(key, out JToken? token) && token != null ? token.ToObject<T>() : default;
        }

        protected void SetDataValue(string key, object? value)
        {
            Data[key] = value is null ? null : JToken.FromObject(value);
        }
    }
}

namespace IDEA.Hardware.Devices
{
    /// <summary>
    /// A device opened by a device service.
    /// </summary>
    public abstract class Device
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Index (nest) under which the device service keeps the device.
        /// </summary>
        public int Address { get; internal set; }

        public abstract bool IsConnected { get; }

        public abstract HardwareDeviceType DeviceType { get; }
    }

    public class DeviceOpenedEventArgs : EventArgs
    {
        public Device Device { get; }

        public DeviceOpenedEventArgs(Device device)
        {
            Device = device;
        }
    }

    public class DeviceConnectionEventArgs : EventArgs
    {
        public int Address { get; }

        public DeviceConnectionEventArgs(int address)
        {
            Address = address;
        }
    }

    public class DeviceErrorEventArgs : EventArgs
    {
        public string Message { get; }

        public Exception Exception { get; }

        public DeviceErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }
    }
}

namespace IDEA.Hardware.Services
{
    using IDEA.Hardware.Devices;

    /// <summary>
    /// Opens one device a descriptor and keeps it by nest, the descriptor's index.
    /// </summary>
    public abstract class DeviceService<TDevice, TDescriptor> where TDevice : Device
    {
        public abstract event EventHandler? OnDeviceConnected;

        public abstract event EventHandler? OnDeviceDisconnected;

        public abstract event EventHandler? OnDeviceOpenError;

        public abstract event EventHandler? OnDeviceCloseError;

        public abstract HardwareDeviceType DeviceType { get; }

        /// <summary>
        /// Opened devices by nest.
        /// </summary>
        public Dictionary<int, TDevice> DevCollection { get; } = new Dictionary<int, TDevice>();

        /// <summary>
        /// Index of the descriptor being opened, or of the last one opened.
        /// </summary>
        protected int LastIndex { get; private set; }

        protected abstract TDevice OpenDevice(TDescriptor devDesc);

        protected abstract void KillDevice(TDevice device);

        /// <summary>
        /// Opens a device for each descriptor and stores it at the descriptor's index.
        /// </summary>
        public void OpenDevices(IEnumerable<TDescriptor> descriptors)
        {
            int index = 0;
            foreach (TDescriptor descriptor in descriptors)
            {
                LastIndex = index++;
                TDevice device = OpenDevice(descriptor);
                device.Address = LastIndex;
                DevCollection[LastIndex] = device;
            }
        }

        /// <summary>
        /// Closes every device and empties the collection.
        /// </summary>
        public void CloseDevices()
        {
            foreach (TDevice device in DevCollection.Values)
            {
                KillDevice(device);
            }

            DevCollection.Clear();
        }
    }
}
