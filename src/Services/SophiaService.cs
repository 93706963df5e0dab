/*
 * Builds and tears down System Sophia controllers for the generic device service, as overrides of
 * its open and kill hooks. OpenDevice copies the descriptor's name, RS-232 port, baudrate, motor
 * read order and labels into a new SophiaController, and opens the port only when the descriptor
 * is enabled. Any failure is reported through OnDeviceOpenError and the log, and the controller is
 * still returned. KillDevice closes only a connected controller, raises OnDeviceDisconnected after
 * a successful close, and routes close failures to OnDeviceCloseError instead of throwing.
 */
using System;
using IDEA.Hardware.Services;
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using SophiaManager.Descriptor;
using SophiaManager.Devices;
using SophiaManager.Models;
using IDEA.CommonModels.Connection;
using Serilog;

namespace SophiaManager.Services
{
    /// <summary>System Sophia device service class.</summary>
    public class SophiaService : DeviceService<SophiaController, SystemSophiaDescriptor>
    {
        #region Event Handler for Device Service

        /// <inheritdoc/>
        public override event EventHandler? OnDeviceConnected;

        /// <inheritdoc/>
        public override event EventHandler? OnDeviceDisconnected;

        /// <inheritdoc/>
        public override event EventHandler? OnDeviceOpenError;

        /// <inheritdoc/>
        public override event EventHandler? OnDeviceCloseError;

        /// <inheritdoc/>
        public override HardwareDeviceType DeviceType => HardwareDeviceType.SystemSophia;

        #endregion Event Handler for Device Service

        public SophiaService() : base() { }

        /// <inheritdoc/>
        protected override SophiaController OpenDevice(SystemSophiaDescriptor devDesc)
        {
            // The controller is created outside the try so the catch can still return it, with
            // IsConnected false, when configuring or opening throws.
            var sophia = new SophiaController();
            try
            {
                sophia.Name = devDesc.Name ?? string.Empty;
                Rs232ConnectionDescriptor rs232 = devDesc.Connection;
                // SetProperties throws on a blank COM port, on a read order or label list whose
                // count is not MOTOR_COUNT, or on an order missing any motor number; those
                // exceptions land in the catch below. Motor reading state is left at its default,
                // so every motor starts as Connected.
                sophia.SetProperties(rs232.COMPort, rs232.Baudrate, customMotorOrder: devDesc.MotorReadOrder, customMotorLabels: devDesc.MotorLabels);

                // A disabled descriptor yields a configured but unopened controller, and no
                // connected event is raised.
                if (devDesc.Enabled)
                {
                    sophia.Open();
                    OnDeviceConnected?.Invoke(this, new DeviceOpenedEventArgs(sophia));
                    Log.Information("SystemSophia[{LastIndex}] (Port: {Port}) connected.", LastIndex, sophia.COMport);
                }

                return sophia;
            }
            catch (Exception ex)
            {
                var errEventArgs = new DeviceErrorEventArgs("SystemSophia open device error ex: " + ex.Message, ex);
                OnDeviceOpenError?.Invoke(this, errEventArgs);

                Log.Error(ex, "SystemSophia open device error.");

                return sophia;
            }
        }

        /// <inheritdoc/>
        protected override void KillDevice(SophiaController sophiaCtrl)
        {
            try
            {
                // A controller that never opened is skipped, so it raises neither a disconnected
                // nor a close-error event.
                if (sophiaCtrl.IsConnected)
                {
                    sophiaCtrl.Close();
                    // Raised only after Close returns without throwing.
                    OnDeviceDisconnected?.Invoke(this, new DeviceConnectionEventArgs(sophiaCtrl.Address));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not close sophia controller with COM: '{COM}'.", sophiaCtrl.COMport);

                OnDeviceCloseError?.Invoke(this, new DeviceErrorEventArgs("Could not close sophia controller with COM: '" + sophiaCtrl.COMport + "'.", ex));
            }
        }
    }
}
