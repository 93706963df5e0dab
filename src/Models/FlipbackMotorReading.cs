namespace SophiaManager.Models
{
    /// <summary>
    /// One motor's reading with its status, value and label; ReadValue is meaningful only when
    /// Status is Correct.
    /// </summary>
    public class FlipbackMotorReading
    {
        public string Label { get; }

        /// <summary>
        /// Value read from the motor.
        /// </summary>
        public byte ReadValue { get; }

        public FlipbackMotorStatus Status { get; }

        /// <summary>
        /// A default reading is unconnected with value 0xFF and an empty label.
        /// </summary>
        public FlipbackMotorReading()
        {
            ReadValue = byte.MaxValue;
            Label = string.Empty;
            Status = FlipbackMotorStatus.Unconnected;
        }

        public FlipbackMotorReading(FlipbackMotorStatus status, byte? readValue = null, string? label = null)
        {
            Status = status;
            Label = label ?? string.Empty;
            // A missing value is stored as 0, so a value of 0 alone does not show that a reading
            // took place.
            ReadValue = readValue.GetValueOrDefault();
        }

        /// <summary>
        /// Check if the machine motor state is valid
        /// </summary>
        public bool IsValidReading()
        {
            return Status == FlipbackMotorStatus.Correct;
        }

        /// <summary>
        /// Check if the motor is reported as unconnected
        /// </summary>
        public bool IsUnconnectedMotor()
        {
            return Status == FlipbackMotorStatus.Unconnected;
        }

        /// <summary>
        /// Check if the motor reading reports a detection error
        /// </summary>
        public bool HasError()
        {
            return Status == FlipbackMotorStatus.BaseStepUndetection
                   || Status == FlipbackMotorStatus.FlipbackValueUndetection;
        }
    }
}
