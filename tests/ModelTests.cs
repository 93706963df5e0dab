/*
 * Checks SophiaController's read-order conversion and FlipbackResult's queries on a hand-built set
 * of six readings, with no device involved.
 */
using System;
using System.Linq;
using SophiaManager.Devices;
using SophiaManager.Models;
using Xunit;

namespace SophiaManager.Tests
{
    public class ModelTests
    {
        [Fact]
        public void GetValidMotorReadOrder_DefaultsConvertsAndRefuses()
        {
            // With no argument the order is 0 to 5; a custom order is 1-based, so {2,1,3,4,5,6}
            // becomes {1,0,2,3,4,5}.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, SophiaController.GetValidMotorReadOrder());
            Assert.Equal(new[] { 1, 0, 2, 3, 4, 5 }, SophiaController.GetValidMotorReadOrder(new[] { 2, 1, 3, 4, 5, 6 }));
            // Five entries or a repeated motor throw. ToList enumerates inside the lambda, so an
            // error raised while producing the sequence still falls within Assert.Throws.
            Assert.Throws<InvalidOperationException>(() => SophiaController.GetValidMotorReadOrder(new[] { 1, 2, 3, 4, 5 }).ToList());
            Assert.Throws<InvalidOperationException>(() => SophiaController.GetValidMotorReadOrder(new[] { 1, 1, 3, 4, 5, 6 }).ToList());
        }

        [Fact]
        public void FlipbackResult_QueriesAndChecks()
        {
            var readings = new[]
            {
                new FlipbackMotorReading(FlipbackMotorStatus.Correct, 3),
                new FlipbackMotorReading(FlipbackMotorStatus.BaseStepUndetection),
                new FlipbackMotorReading(FlipbackMotorStatus.Correct, 0),
                new FlipbackMotorReading(),
                new FlipbackMotorReading(),
                new FlipbackMotorReading(),
            };
            var result = new FlipbackResult(SystemSophiaResponse.JudgeError, readings);

            // JudgeError makes the whole result invalid, yet single readings can still be valid.
            // Index 2 is Correct with value 0, so zero counts as valid, and GetAllValidReadValues
            // skips index 1 and the three default readings to give {3, 0}.
            Assert.False(result.IsValidReading());
            Assert.True(result.HasJudgeError());
            Assert.True(result.IsMotorReadingValid(2));
            Assert.False(result.IsMotorReadingValid(1));
            Assert.Equal(3, result.GetMotorReadValue(0));
            Assert.Equal(new byte[] { 3, 0 }, result.GetAllValidReadValues());
            // Indices outside 0 to 5 throw, as does building a result from five readings; a Done
            // result with no readings counts as valid.
            Assert.Throws<InvalidOperationException>(() => result.GetMotorReadValue(6));
            Assert.Throws<InvalidOperationException>(() => result.IsMotorReadingValid(-1));
            Assert.Throws<InvalidOperationException>(() => new FlipbackResult(SystemSophiaResponse.Done, readings.Take(5)));
            Assert.True(new FlipbackResult(SystemSophiaResponse.Done).IsValidReading());
        }
    }
}
