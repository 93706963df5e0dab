/*
 * Runs a System Sophia flipback reading as a test step and stores the results in a named variable.
 * FlipbackSophia reads the motor count and timeout, looks up this Nest's controller in
 * SophiaService, and marks the first N motors as read. It then runs the reading, rejects any
 * non-valid result with a per-motor report, and saves the read values as a hex string. Every
 * exception on this path, including the validation report, becomes a failed step result carrying
 * its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IDEA.TestExecutive.Core.Models.Tests;
using SophiaManager.Models;
using IDEA.TestExecutive.Core.Models;
using Serilog;
using SophiaManager.Services;
using SophiaManager.Devices;

namespace SophiaManager.Tests
{
    /// <summary>
    /// Test method class for the SophiaController device.
    /// </summary>
    public class SophiaTestMethods : TestMethodPackageBase
    {
        public SophiaTestMethods() : base() { }

        /// <inheritdoc/>
        public override TestPackageDescriptor GetTestMethodPackageDescriptor()
        {
            return new TestPackageDescriptor(typeof(SophiaTestMethods), this);
        }

        /// <summary>
        /// Executes a flipback reading based on the provided parameters.
        /// </summary>
        public StepExecutionResult FlipbackSophia(StepExecutionInput paramList)
        {
            try
            {
                (int motorsCount, int readingTimeout) = GetFlipbackParameters(paramList);
                string? variableName = paramList.GetStepParameterValue("SaveToVariable", true);

                if (string.IsNullOrEmpty(variableName))
                {
                    return StepExecutionResult.CreateFailedResult("Could not find provided variable name to save.");
                }

                // The controller is indexed by this package's Nest in the service's device
                // collection, so each nest reads its own controller.
                var sophia = GetFlipbackController();

                // this function should not be used unless multiple flipback runs are made with different
                // requirements for which motors will be read.
                // If multiple calls with differing motor counts are made with the same controller instance, will cause issues
                sophia.SetMotorsCount(motorsCount);

                // Retries the start command up to five times, then polls until the reading is
                // valid, a judge error is reported or the timeout passes. Failure comes back as a
                // Timeout result rather than an exception.
                var flipbackReading = sophia.GetFlipbackReading(readingTimeout);
                // A non-valid result, judge error included, throws here and is turned into a
                // failed step by the catch below.
                ValidateReading(motorsCount, flipbackReading);

                // Values read should match the number of movtors being read
                var readValues = flipbackReading.GetAllValidReadValues().ToList();
                // With MotorsCount 3, motors 1 to 3 are marked Connected and 4 to 6 Unconnected,
                // so exactly three read values are expected here.
                if (motorsCount != readValues.Count)
                {
                    return StepExecutionResult.CreateFailedResult($"Read values length is different than the intended motors. Motors count: {motorsCount}. Values read: {ParseBytes(readValues)}.");
                }

                var parsedBytes = ParseBytes(readValues);
                // The variable holds the formatted string, for example "03 07 " with its trailing
                // space, not the raw bytes.
                VariableManager.AddVariable(variableName, parsedBytes);

                return StepExecutionResult.CreatePassedResult(GetPassedMessage(flipbackReading));
            }
            catch (Exception err)
            {
                // Only the exception message reaches the step result; the validation report is
                // already multi-line.
                return StepExecutionResult.CreateFailedResult(err.Message);
            }
        }

        private static (int motorsCount, int readTimeout) GetFlipbackParameters(StepExecutionInput paramList)
        {
            // Defaults are every motor and 33 seconds. The timeout is passed as seconds to
            // GetFlipbackReading and overrides the controller's own default.
            int motorsCount = paramList.GetStepParameterValueOrDefault<int>("MotorsCount", FlipbackResult.MOTOR_COUNT);
            int readTimeout = paramList.GetStepParameterValueOrDefault("ReadTimeout", 33);

            // Zero motors is rejected here even though SetMotorsCount would clamp it, so a step
            // can't pass having read nothing.
            if (motorsCount < 1 || motorsCount > FlipbackResult.MOTOR_COUNT)
            {
                throw new InvalidOperationException($"Motors count should be in range [1, 6]. Intended count: {motorsCount}");
            }

            return (motorsCount, readTimeout);
        }

        private SophiaController GetFlipbackController()
        {
            var sophiaService = ServiceManager.GetService<SophiaService>();
            return sophiaService.DevCollection[Nest];
        }

        private static void ValidateReading(int motorsCount, FlipbackResult flipbackReading)
        {
            if (flipbackReading.IsValidReading())
            {
                return;
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"Could not read flipback to all {motorsCount} motors. Error condition: {flipbackReading.Status}.");
            // Each motor line shows either its hex value or its status, such as Unconnected or
            // BaseStepUndetection, for diagnosing which motor failed.
            for (int index = 0; index < flipbackReading.MotorReadings.Count; index++)
            {
                if (flipbackReading.IsMotorReadingValid(index))
                {
                    builder.AppendLine($"Motor {GetMotorLabel(flipbackReading, index)} read: 0x{flipbackReading.MotorReadings[index].ReadValue:X2}");
                }
                else
                {
                    builder.AppendLine($"Motor {GetMotorLabel(flipbackReading, index)} read condition: {flipbackReading.MotorReadings[index].Status}");
                }
            }

            string message = builder.ToString();
            Log.Information("{Msg}", message);
            // Logged before throwing so the per-motor report is kept even though the step result
            // only carries the message.
            throw new Exception(message);
        }

        private static string GetPassedMessage(FlipbackResult flipbackReading)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SystemSophia Flipback Results:");
            for (int index = 0; index < flipbackReading.MotorReadings.Count; index++)
            {
                builder.AppendLine($"Motor {GetMotorLabel(flipbackReading, index)} read: 0x{flipbackReading.MotorReadings[index].ReadValue:X2}");
            }

            string message = builder.ToString();
            Log.Debug("{Msg}", message);

            return message;
        }

        private static string GetMotorLabel(FlipbackResult flipbackReading, int index)
        {
            // Blank configured labels become empty strings in the readings, so those motors fall
            // back to their 1-based number. Index 2 prints as 3, while a labelled motor prints its
            // label in quotes.
            return string.IsNullOrEmpty(flipbackReading.MotorReadings[index].Label)
                ? $"{index + 1}"
                : $"\"{flipbackReading.MotorReadings[index].Label}\"";
        }

        private static string ParseBytes(List<byte> readValues)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var readValue in readValues)
            {
                // Each byte is written as two uppercase hex digits followed by a space, so 0x7
                // becomes "07 ".
                builder.Append(readValue.ToString("X2"));
                builder.Append(' ');
            }

            return builder.ToString();
        }
    }
}
