/*
 * Wraps one flipback read: the overall response status plus one reading per motor, held in a list
 * that the constructor guarantees has exactly six entries. Supplied readings are copied into a new
 * list and their count is checked; when none are supplied, six default readings are created
 * instead. Per-motor accessors check the index against the list before reading it, and the status
 * helpers only compare the stored response.
 */
using IDEA.CommonModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SophiaManager.Models
{
    public class FlipbackResult
    {
        /// <summary>
        /// Same value as the capacity constant, six, exposed on the result type.
        /// </summary>
        public const byte MOTOR_COUNT = FlipbackMotorConstants.MOTOR_READING_CAPACITY;

        public SystemSophiaResponse Status { get; }

        public List<FlipbackMotorReading> MotorReadings { get; private set; }

        public FlipbackResult(SystemSophiaResponse response, IEnumerable<FlipbackMotorReading>? motorReadings = null)
        {
            Status = response;
            MotorReadings = motorReadings?.ToList();

            // Only a null sequence skips this check, so an empty sequence also throws; five
            // readings give "Expected: 6. Actual: 5."
            if (motorReadings != null && motorReadings.Count() != FlipbackMotorConstants.MOTOR_READING_CAPACITY)
            {
                throw new InvalidOperationException($"More or less flipback readings than expected. Expected: {FlipbackMotorConstants.MOTOR_READING_CAPACITY}. Actual: {motorReadings.Count()}.");
            }

            // Reached only for null input, so every constructed result ends up with six readings.
            if (MotorReadings == null)
            {
                InitializeWithDefaultReadings();
            }
        }

        private void InitializeWithDefaultReadings()
        {
            MotorReadings = new List<FlipbackMotorReading>();

            for (int motorIdx = 0; motorIdx < FlipbackMotorConstants.MOTOR_READING_CAPACITY; motorIdx++)
            {
                MotorReadings.Add(new FlipbackMotorReading());
            }
        }

        /// <summary>
        /// Only Done counts as valid; Busy, Timeout and JudgeError all return false.
        /// </summary>
        public bool IsValidReading() => Status == SystemSophiaResponse.Done;

        public bool HasJudgeError() => Status == SystemSophiaResponse.JudgeError;

        public bool IsMotorReadingValid(int motorIdx)
        {
            ValidateIndex(motorIdx);
            return MotorReadings[motorIdx].Status == FlipbackMotorStatus.Correct;
        }

        public byte GetMotorReadValue(int motorIdx)
        {
            ValidateIndex(motorIdx);
            return MotorReadings[motorIdx].ReadValue;
        }

        /// <summary>
        /// Keeps motor order and drops readings whose status is not Correct, so it may return fewer
        /// than six values or none.
        /// </summary>
        public IEnumerable<byte> GetAllValidReadValues() =>
            MotorReadings.Where(mr => mr.Status == FlipbackMotorStatus.Correct).Select(r => r.ReadValue);

        private void ValidateIndex(int motorIdx)
        {
            // With six readings the accepted range is 0 to 5, so index 6 or -1 throws
            // InvalidOperationException.
            if (motorIdx < 0 || motorIdx >= MotorReadings.Count)
            {
                throw new InvalidOperationException($"Index is out of the motor valid range (0, {MotorReadings.Count - 1}). Index = {motorIdx}.");
            }
        }
    }

    public static class FlipbackMotorConstants
    {
        public const byte MOTOR_READING_CAPACITY = 6;
    }

    public enum FlipbackMotorStatus
    {
        Correct,
        Unconnected,
        BaseStepUndetection,
        FlipbackValueUndetection,
        Unknown
    }

    public enum SystemSophiaResponse
    {
        Done,
        Busy,
        Timeout,
        JudgeError,
    };

    public enum MotorReadCondition
    {
        Connected,
        Unconnected,
    }
}
