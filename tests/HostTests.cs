/*
 * Runs the FlipbackSophia step through Program.RunStep against a device script, the way the
 * example host does. It also checks SophiaService's open, event and close behaviour, and a
 * save-and-load round trip of SystemSophiaDescriptor. Steps in one RunFlipback call share a single
 * opened service, while RunStep builds a new package for each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.Core.Models;
using Newtonsoft.Json;
using SophiaManager.Descriptor;
using SophiaManager.Example;
using SophiaManager.Services;
using Xunit;

namespace SophiaManager.Tests
{
    /// <summary>
    /// The flipback step, the device service and the descriptor, through the example's host path.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Null order and labels are passed, so the values come back in device order, as the hex
        /// check in the first step test shows.
        /// </summary>
        private static SystemSophiaDescriptor Descriptor(string port, bool enabled = true) =>
            new SystemSophiaDescriptor(new Rs232ConnectionDescriptor { COMPort = port, Baudrate = 38400 }, null, null) { Enabled = enabled };

        /// <summary>
        /// Opens the service on the stand-in, runs the step once for each argument list and
        /// closes the service.
        /// </summary>
        private static List<StepExecutionResult> RunFlipback(SophiaDeviceStandIn device, VariableManager variables, params string[][] steps)
        {
            var service = new SophiaService();
            service.OpenDevices(new[] { Descriptor(device.Port) });
            try
            {
                // The one VariableManager is shared by every step, so later assertions see what
                // any step saved.
                return steps.Select(stepArguments => Program.RunStep(service, variables, "FlipbackSophia", stepArguments)).ToList();
            }
            finally
            {
                service.CloseDevices();
            }
        }

        [Fact]
        public void FlipbackSophia_PassesAndSavesHexValues()
        {
            using var device = new SophiaDeviceStandIn("3", "5", "0", "7", "2", "1");
            var variables = new VariableManager();

            var result = RunFlipback(device, variables, new[] { "MotorsCount=4", "SaveToVariable=Flipback" })[0];

            Assert.True(result.Passed, result.Message);
            // Each value is written as two hex digits followed by a space, the last one included:
            // 3,5,0,7 becomes "03 05 00 07 ".
            Assert.Equal("03 05 00 07 ", variables.Variables["Flipback"]);
        }

        [Fact]
        public void FlipbackSophia_FailsWithMessage()
        {
            using var device = new SophiaDeviceStandIn("3", "A", "0", "7", "2", "1");
            var variables = new VariableManager();

            // The three steps fail for different reasons: no SaveToVariable, a MotorsCount of 7
            // outside [1, 6], and a device judge error that the message reports against motor 2 in
            // 1-based numbering.
            var results = RunFlipback(device, variables,
                new[] { "MotorsCount=4" },
                new[] { "MotorsCount=7", "SaveToVariable=Flipback" },
                new[] { "MotorsCount=4", "SaveToVariable=Flipback" });

            Assert.All(results, result => Assert.False(result.Passed));
            Assert.Contains("variable name", results[0].Message);
            Assert.Contains("[1, 6]", results[1].Message);
            Assert.Contains("Error condition: JudgeError", results[2].Message);
            Assert.Contains("Motor 2 read condition: BaseStepUndetection", results[2].Message);
            // No step passed, so none saved a variable, not even the two that named one.
            Assert.Empty(variables.Variables);
        }

        [Fact]
        public void SophiaService_OpensEnabledReportsErrorsAndCloses()
        {
            using var device = new SophiaDeviceStandIn("3", "5", "0", "7", "2", "1");
            var service = new SophiaService();
            var events = new List<string>();
            service.OnDeviceConnected += (sender, args) => events.Add("connected");
            service.OnDeviceOpenError += (sender, args) => events.Add("open error");
            service.OnDeviceDisconnected += (sender, args) => events.Add("disconnected");

            // Indices follow descriptor order: 0 is the script's port, 1 is disabled, and 2 names
            // a port that does not exist.
            service.OpenDevices(new[] { Descriptor(device.Port), Descriptor("/dev/ttyS0", false), Descriptor("/dev/no-such-port") });
            // The connection states and the port are read before CloseDevices, which empties
            // DevCollection.
            var connected = new[] { service.DevCollection[0].IsConnected, service.DevCollection[1].IsConnected, service.DevCollection[2].IsConnected };
            string disabledPort = service.DevCollection[1].COMport!;
            service.CloseDevices();

            Assert.Equal(new[] { true, false, false }, connected);
            Assert.Equal("/dev/ttyS0", disabledPort);
            // Exactly three events are expected: the disabled descriptor raises none, the missing
            // port raises an open error, and only the connected device raises a disconnect on
            // close.
            Assert.Equal(new[] { "connected", "open error", "disconnected" }, events);
        }

        [Fact]
        public void SystemSophiaDescriptor_SavedAndLoaded_KeepsOrderAndLabels()
        {
            var descriptor = new SystemSophiaDescriptor(new Rs232ConnectionDescriptor { COMPort = "COM3", Baudrate = 38400 },
                new[] { 2, 1, 3, 4, 5, 6 }, new[] { "a", "b", "", "d", "e", "f" }) { Name = "Sophia" };

            // UpdateSerializableData runs before serializing so the order and labels are in Data.
            // On the way back, UpdateEditableData turns the copied Data into properties again. The
            // empty label checks that a blank entry survives the trip.
            descriptor.UpdateSerializableData();
            var saved = JsonConvert.DeserializeObject<HardwareSerializableDescriptor>(JsonConvert.SerializeObject(descriptor))!;
            var loaded = new SystemSophiaDescriptor(saved);
            loaded.UpdateEditableData();

            Assert.Equal("Sophia", loaded.Name);
            Assert.Equal("COM3", loaded.Connection.COMPort);
            Assert.Equal(descriptor.MotorReadOrder, loaded.MotorReadOrder);
            Assert.Equal(descriptor.MotorLabels, loaded.MotorLabels);
        }
    }
}
