// Stand-in for the host framework's UART library (IDEA.Comm.Uart): a thin wrapper over
// System.IO.Ports.SerialPort with only the members that src/ calls.
using System;
using System.IO;
using System.IO.Ports;
using IDEA.Comm.Uart.Models;

namespace IDEA.Comm.Uart.Models
{
    /// <summary>
    /// Serial settings beside the port name and baudrate.
    /// </summary>
    public class SerialPortProperties
    {
        public Parity Parity { get; set; } = Parity.None;
    }
}

namespace IDEA.Comm.Uart
{
    /// <summary>
    /// A serial port with 8 data bits and one stop bit.
    /// </summary>
    public class Uart : IDisposable
    {
        private readonly SerialPort _port;

        public Uart(string portName, int baudrate, string delimiter, SerialPortProperties properties)
        {
            _port = new SerialPort(portName, baudrate, properties.Parity, 8, StopBits.One)
            {
                NewLine = delimiter,
            };
        }

        /// <summary>
        /// Time in ms that <see cref="ReadByte"/> waits for a byte.
        /// </summary>
        public int ReadTimeout
        {
            get => _port.ReadTimeout;
            set => _port.ReadTimeout = value;
        }

        public bool IsOpen => _port.IsOpen;

        /// <summary>
        /// Opens the port. SerialPort has no overlapped mode of its own, so the flag changes nothing.
        /// </summary>
        public void Open(bool overlapped)
        {
            _port.Open();
        }

        /// <summary>
        /// Drops whatever waits in the input and output buffers.
        /// </summary>
        public void FlushBuffers()
        {
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        public void SendByteArray(byte[] data, int offset, byte count)
        {
            _port.Write(data, offset, count);
        }

        /// <summary>
        /// Reads one byte; throws a TimeoutException when none comes within <see cref="ReadTimeout"/>.
        /// </summary>
        public byte ReadByte()
        {
            int value = _port.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException($"Port '{_port.PortName}' has closed.");
            }

            return (byte)value;
        }

        public void Close()
        {
            _port.Close();
        }

        public void Dispose()
        {
            _port.Dispose();
        }
    }
}
