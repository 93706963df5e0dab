using IDEA.CommonModels.Connection;
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace SophiaManager.Descriptor
{
    /// <summary>
    /// Sophia Device Descriptor
    /// </summary>
    public class SystemSophiaDescriptor : Rs232DeviceDescriptor
    {
        /// <summary>
        /// Key used within the dataDict to save '<see cref="MotorReadOrder"/>'.
        /// </summary>
        private const string _motorReadOrderKey = "readOrder";

        /// <summary>
        /// Key used within the dataDict to save '<see cref="MotorLabels"/>'.
        /// </summary>
        private const string _motorLabelsKey = "motorLabels";

        /// <summary>
        /// Holds 1-based motor numbers as configured; the controller converts them to 0-based
        /// indexes.
        /// </summary>
        private List<int>? _motorReadOrder;

        private List<string>? _motorLabels;

        /// <summary>
        /// The motor read order specified in the configuration file
        /// </summary>
        [JsonIgnore]
        public List<int>? MotorReadOrder
        {
            // Marked JsonIgnore; this value is saved through the descriptor's data dictionary
            // under its key instead of as its own JSON property.
            get => _motorReadOrder;
            set
            {
                SetProperty(ref _motorReadOrder, value);
            }
        }

        /// <summary>
        /// The motor labels specified in the configuration file
        /// </summary>
        [JsonIgnore]
        public List<string>? MotorLabels
        {
            get => _motorLabels;
            set
            {
                SetProperty(ref _motorLabels, value);
            }
        }

        /// <summary>
        /// Copies the inputs to lists so later changes to the caller's collections do not alter the
        /// descriptor.
        /// </summary>
        public SystemSophiaDescriptor(Rs232ConnectionDescriptor connection, IEnumerable<int>? motorReadOrder, IEnumerable<string>? motorLabels)
            : base(connection, HardwareDeviceType.SystemSophia)
        {
            MotorReadOrder = motorReadOrder?.ToList();
            MotorLabels = motorLabels?.ToList();
        }

        public SystemSophiaDescriptor(IHardwareSerializableDescriptor devDesc) : base(devDesc)
        {
        }

        /// <summary>
        /// Reloads both lists from the data dictionary after the base fields, replacing any values
        /// set in code.
        /// </summary>
        public override void UpdateEditableData()
        {
            base.UpdateEditableData();

            MotorReadOrder = GetDataValue<List<int>>(_motorReadOrderKey);
            MotorLabels = GetDataValue<List<string>>(_motorLabelsKey);
        }

        /// <summary>
        /// Writes both lists into the data dictionary after the base fields so they are saved with
        /// the descriptor.
        /// </summary>
        public override void UpdateSerializableData()
        {
            base.UpdateSerializableData();

            SetDataValue(_motorReadOrderKey, MotorReadOrder);
            SetDataValue(_motorLabelsKey, MotorLabels);
        }
    }
}
