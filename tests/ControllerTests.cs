/*
 * Drives SophiaController directly against a device script that SophiaDeviceStandIn starts for
 * each test. The tests check how a flipback reading places values, how it reports a judge error,
 * how it times out, and how SetProperties refuses bad input. Each case builds the device, then the
 * shared Read helper opens the controller, applies a per-test setting, reads and closes.
 */
using System;
using System.Linq;
using SophiaManager.Devices;
using SophiaManager.Models;
using Xunit;

namespace SophiaManager.Tests
{
    public class ControllerTests
    {
        private static FlipbackResult Read(SophiaDeviceStandIn device, int timeoutInSeconds, Action<SophiaController> configure)
        {
            var sophia = new SophiaController();
            sophia.SetProperties(device.Port, customMotorOrder: new[] { 2, 1, 3, 4, 5, 6 }, customMotorLabels: new[] { "L1", "L2", "L3", "L4", "L5", "L6" });
            sophia.Open();
            // The finally closes the controller even when the reading throws, so the port is
            // released before the test's using declaration disposes the device.
            try
            {
                configure(sophia);
                return sophia.GetFlipbackReading(timeoutInSeconds);
            }
            finally
            {
                sophia.Close();
            }
        }

        [Fact]
        public void GetFlipbackReading_PlacesValuesByCustomOrderWithLabels()
        {
            using var device = new SophiaDeviceStandIn("3", "5", "0", "7", "2", "1");

            var result = Read(device, 10, sophia => sophia.SetMotorsCount(4));

            Assert.Equal(SystemSophiaResponse.Done, result.Status);
            // The custom order becomes {1,0,2,3,4,5}, so the first two values trade places:
            // 3,5,0,7 comes back as 5,3,0,7. The labels stay in the order they were given.
            Assert.Equal(new byte[] { 5, 3, 0, 7 }, result.GetAllValidReadValues());
            Assert.Equal(new[] { "L1", "L2", "L3", "L4", "L5", "L6" }, result.MotorReadings.Select(reading => reading.Label));
            Assert.All(result.MotorReadings.Skip(4), reading => Assert.Equal(FlipbackMotorStatus.Unconnected, reading.Status));
        }

        [Fact]
        public void GetFlipbackReading_JudgeErrorEndsAtOnce()
        {
            using var device = new SophiaDeviceStandIn("A", "5", "0", "7", "2", "1");

            var result = Read(device, 30, sophia => sophia.EnableAllReadings());

            // With A as the first argument the test expects JudgeError, and expects the reading at
            // index 1, where the custom order puts the first value, to be BaseStepUndetection.
            Assert.Equal(SystemSophiaResponse.JudgeError, result.Status);
            Assert.Equal(FlipbackMotorStatus.BaseStepUndetection, result.MotorReadings[1].Status);
        }

        [Fact]
        public void GetFlipbackReading_StaysBusy_TimesOut()
        {
            using var device = new SophiaDeviceStandIn("3", "5", "0", "7", "2", "1", "--busy", "1000");

            var result = Read(device, 1, sophia => sophia.SetReadingState(5, MotorReadCondition.Unconnected));

            // The test allows only one second for the reading while the script runs with its busy
            // option.
            Assert.Equal(SystemSophiaResponse.Timeout, result.Status);
        }

        [Fact]
        public void SetProperties_RefusesEmptyPortAndWrongLabelCount()
        {
            var sophia = new SophiaController();

            Assert.Throws<ArgumentException>(() => sophia.SetProperties(" "));
            Assert.Throws<InvalidOperationException>(() => sophia.SetProperties("/dev/null", customMotorLabels: new[] { "L1" }));
        }
    }
}
