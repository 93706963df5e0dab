using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using IDEA.CommonModels;
using IDEA.Comm.Uart;
using IDEA.Comm.Uart.Models;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using Serilog;
using SophiaManager.Models;

namespace SophiaManager.Devices
{
    /// <summary>
    /// Class for handling the System Sophia controller
    /// </summary>
    public class SophiaController : Device
    {
        /// <summary>
        /// Communication packets are delimited with the Carriage Return character - 0x0D
        /// </summary>
        private const string _commDelimiter = "\r";

        /// <summary>
        /// The only conventional baudrate for communicating with System Sophia
        /// </summary>
        private const int _conventionalBaudrate = 38400;

        /// <summary>
        /// Number of retries for starting flipback reading
        /// </summary>
        private const int _flipbackStartRetries = 5;

        /// <summary>
        /// Default timeout for flipback reading
        /// </summary>
        private const int _readingTimeoutInSeconds = 34;

        /// <summary>
        /// Timeout for commands (except flipback reading)
        /// </summary>
        private const int _generalCommandTimeout = 300;

        #region Communication Definitions

        /// <summary>
        /// Start of Text Character.
        /// Every SystemSophia message from the controller begins with this byte
        /// </summary>
        protected const byte STX = 0x2;

        /// <summary>
        /// End of Text Character.
        /// Every SystemSophia message from the controller should end with this byte and the CHKS
        /// </summary>
        protected const byte ETX = 0x3;

        /// <summary>
        /// Number of bytes frame the FlipBack SystemSophia message expects: STX + Command + ETX
        /// </summary>
        protected const byte FORMAT_BYTES_LENGTH = 3;

        /// <summary>
        /// Amount of Data Bytes expected when starting flipback reading
        /// </summary>
        protected const byte START_FLIPBACK_RESPONSE_LENGTH = 1;

        /// <summary>
        /// Command byte to start flipback reading
        /// </summary>
        protected const byte START_FLIPBACK_CMD = (byte)'A';

        /// <summary>
        /// Amount of Data Bytes expected when obtaining flipback readings
        /// </summary>
        protected const byte READ_FLIPBACK_RESPONSE_LENGTH = 7;

        /// <summary>
        /// Command byte to get the flipback readings
        /// </summary>
        protected const byte READ_FLIPBACK_CMD = (byte)'B';

        /// <summary>
        /// Definition of the byte sent during <see cref="StartFlipbackReading"/> call
        /// when the motor reading has been disabled.
        /// If the controller receives this value it means that it was meant to NOT be read.
        /// </summary>
        protected const byte DISABLED_MOTOR_READING = 0x30;

        /// <summary>
        /// Definition of the byte sent during <see cref="StartFlipbackReading"/> call
        /// when the motor reading has been enabled.
        /// If the controller receives this value it means that it was meant to be read.
        /// </summary>
        protected const byte ENABLED_MOTOR_READING = 0x31;

        /// <summary>
        /// Masking value for obtaining the flipback read value (0X0F).
        /// </summary>
        protected const byte FLIPBACK_VALUE_MASK = 0xF;

        /// <summary>
        /// Expected minimum value obtained from System Sophia before masking it with <see cref="FLIPBACK_VALUE_MASK"/>
        /// </summary>
        protected const byte MIN_FLIPBACK_RECEIVED_VALUE = 0x30;

        /// <summary>
        /// Expected maximum value obtained from System Sophia before masking it with <see cref="FLIPBACK_VALUE_MASK"/>
        /// </summary>
        protected const byte MAX_FLIPBACK_RECEIVED_VALUE = 0x37;

        /// <summary>
        /// Valid response code dictionary.
        /// </summary>
        public static readonly Dictionary<byte, SystemSophiaResponse> ValidResponseDictionary = new Dictionary<byte, SystemSophiaResponse>()
        {
            { (byte)'0', SystemSophiaResponse.Done },
            { (byte)'1', SystemSophiaResponse.Busy },
            { (byte)'2', SystemSophiaResponse.JudgeError }
        };

        /// <summary>
        /// Invalid response code dictionary
        /// </summary>
        public static readonly Dictionary<byte, string> InvalidResponseDictionary = new Dictionary<byte, string>()
        {
            { (byte)'6', "Invalid command detected by system." },
            { (byte)'8', "System timeout error." },
            { (byte)'9', "Checksum received is incorrect." }
        };

        /// <summary>
        /// Status map for FLipback results
        /// </summary>
        public static readonly Dictionary<byte, FlipbackMotorStatus> ReadingStatusDictionary = new Dictionary<byte, FlipbackMotorStatus>()
        {
            { (byte)'A', FlipbackMotorStatus.BaseStepUndetection },
            { (byte)'B', FlipbackMotorStatus.FlipbackValueUndetection },
            { (byte)'U', FlipbackMotorStatus.Unconnected },
        };

        #endregion Communication Definitions

        /// <summary>
        /// Uart object used to communicate with System Sophia
        /// </summary>
        private Uart? _uart;

        /// <summary>
        /// One entry per motor slot, holding whether that motor is expected to be read; sized to
        /// FlipbackResult.MOTOR_COUNT by InitializeReadingResources.
        /// </summary>
        private List<MotorReadCondition>? _readingConditions;

        /// <summary>
        /// Kept as a plain field so IsConnected can be read without taking any lock.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// 1 while a SendReceive exchange owns the UART, 0 otherwise; set and cleared with
        /// Interlocked.
        /// </summary>
        private volatile int _usingResource;

        #region Device Properties

        /// <summary>
        /// Collection of the motor order.
        /// </summary>
        public IReadOnlyList<int>? MotorOrderCollection { get; private set; }

        /// <summary>
        /// Collection of the motor labels.
        /// </summary>
        public IReadOnlyList<string>? MotorLabelCollection { get; private set; }

        /// <summary>
        /// COM Port to which the System Sophia is connected to.
        /// </summary>
        public string? COMport { get; private set; }

        /// <summary>
        /// Baudrate set to communicate with the System Sophia
        /// </summary>
        public int Baudrate { get; private set; }

        /// <summary>
        /// Indicates whether the Sophia is connected or not.
        /// Uses <see cref="_isConnected"/> to prevent interlocking between DeviceService lock and IDevice properties.
        /// See <see cref="IDevice.IsConnected"/> for more information.
        /// </summary>
        public override bool IsConnected => _isConnected;

        /// <inheritdoc/>
        public override HardwareDeviceType DeviceType => HardwareDeviceType.SystemSophia;

        #endregion Device Properties

        public SophiaController()
        {
        }

        /// <summary>
        /// Initialize the Sophia Controller properties
        /// </summary>
        /// <param name="comPort"></param>
        /// <param name="baudrate"></param>
        public void SetProperties(string comPort,
            int? baudrate = null,
            bool motorReadingState = true,
            IEnumerable<int>? customMotorOrder = null,
            IEnumerable<string>? customMotorLabels = null)
        {
            // Port settings cannot change under an open connection; Close must run first.
            if (_isConnected)
            {
                throw new InvalidOperationException("Device already connected.");
            }

            if (string.IsNullOrWhiteSpace(comPort))
            {
                throw new ArgumentException($"'{nameof(comPort)}' cannot be null or whitespace", nameof(comPort));
            }

            COMport = comPort;
            Baudrate = baudrate ?? _conventionalBaudrate;

            if (Baudrate != _conventionalBaudrate)
            {
                Log.Warning("System Sophia baudrate different than conventional. Actual {Actual}; Conventional : {Conventional}", Baudrate, _conventionalBaudrate);
            }

            // Resets every motor's read condition, discarding earlier SetReadingState or
            // SetMotorsCount calls.
            InitializeReadingResources(motorReadingState);
            // Both collections are materialized so later enumeration does not re-run validation or
            // the index conversion.
            MotorOrderCollection = GetValidMotorReadOrder(customMotorOrder).ToList();
            MotorLabelCollection = GetValidMotorLabelCollection(customMotorLabels).ToList();
        }

        private void InitializeReadingResources(bool motorReadingState)
        {
            // initialize all motors as enabled to read
            _readingConditions = new List<MotorReadCondition>();
            MotorReadCondition motorReadCondition = motorReadingState
                ? MotorReadCondition.Connected
                : MotorReadCondition.Unconnected;

            for (int index = 0; index < FlipbackResult.MOTOR_COUNT; index++)
            {
                _readingConditions.Add(motorReadCondition);
            }
        }

        /// <summary>
        /// If the machine was set to read more than one motor, make sure that they are cast back to back.
        /// If the machine's 'reading order' is not correctly set you might not read the motors properly.
        /// </summary>
        public static IEnumerable<int> GetValidMotorReadOrder(IEnumerable<int>? customOrderCollection = null)
        {
            // Top priority: if no custom order is provided, return the default order collection
            if (customOrderCollection is null || !customOrderCollection.Any())
            {
                // Default order maps response position N to motor index N.
                return Enumerable.Range(0, FlipbackResult.MOTOR_COUNT);
            }

            // Second priority: making sure that there are enough motors declared in the custom order collection
            if (customOrderCollection.Count() != FlipbackResult.MOTOR_COUNT)
            {
                throw new InvalidOperationException($"Custom order collection has more or less elements than expected. Expected: {FlipbackResult.MOTOR_COUNT}; Actual: {customOrderCollection.Count()}.");
            }

            // Third priority: making sure that all motor indexes are contained within the collection
            var motorOrderHashSet = customOrderCollection.ToImmutableHashSet();
            
            for (int index = 0; index < FlipbackResult.MOTOR_COUNT; index++)
            {
                // During verification of expected index, the index range must be [1, 6], so add an extra value to the iteration running
                int expectedIndex = index + 1;
                if (!motorOrderHashSet.Contains(expectedIndex))
                {
                    throw new InvalidOperationException($"Custom order does not contain the motor number {expectedIndex}. All motor numbers from 1 to {FlipbackResult.MOTOR_COUNT} must be included.");
                }
            }

            // Converts the 1-based motor numbers to 0-based indexes, e.g. the order 2,1,3,4,5,6
            // becomes 1,0,2,3,4,5.
            return customOrderCollection.Select(orderIndex =>
            {
                // Motor are started to be counted according to the SystemSophia manual.
                // In order to get valid readings, make sure that the collection starts from value 1.
                // Since value 0 will be generated if the first collection value was used for Index 0,
                // make sure that every value is deducted by 1 unit, thus giving the correct index.
                return orderIndex - 1;
            });
        }

        private static IEnumerable<string> GetValidMotorLabelCollection(IEnumerable<string>? motorLabels = null)
        {
            // Top priority: if no motor labels are provided, return an empty collection
            if (motorLabels is null || !motorLabels.Any())
            {
                // No labels means one empty label per motor; empty labels turn into null in
                // GetLabelFromCollection.
                return Enumerable.Repeat(string.Empty, FlipbackResult.MOTOR_COUNT);
            }

            // Second priority: making sure that there are enough motors declared in the custom labels collection
            if (motorLabels.Count() != FlipbackResult.MOTOR_COUNT)
            {
                throw new InvalidOperationException($"Custom order collection has more or less elements than expected. Expected: {FlipbackResult.MOTOR_COUNT}; Actual: {motorLabels.Count()}.");
            }

            return motorLabels;
        }

        /// <summary>
        /// Enable the flip-back reading for all 6 motors
        /// </summary>
        public void EnableAllReadings()
        {
            SetAllReadings(MotorReadCondition.Connected);
        }

        /// <summary>
        /// Disable the flip-back reading for all 6 motors
        /// </summary>
        public void DisableAllReadings()
        {
            SetAllReadings(MotorReadCondition.Unconnected);
        }

        private void SetAllReadings(MotorReadCondition newCondition)
        {
            // Requires SetProperties to have run first; before that the conditions list is null.
            for (int index = 0; index < _readingConditions!.Count; index++)
            {
                _readingConditions[index] = newCondition;
            }
        }

        /// <summary>
        /// Set the flip-back reading condition for the specified motor
        /// </summary>
        /// <param name="motorIdx">
        /// 0-based index of the motor for which the condition should be set.
        /// </param>
        /// <param name="readCondition"></param>
        public void SetReadingState(int motorIdx, MotorReadCondition readCondition)
        {
            // Only the upper bound is checked; a negative index reaches the list indexer, which
            // throws its own ArgumentOutOfRangeException.
            if (motorIdx > _readingConditions!.Count - 1)
            {
                throw new ArgumentOutOfRangeException(nameof(motorIdx), motorIdx, $"Motor index is out of range [0, {_readingConditions.Count - 1}].");
            }

            _readingConditions[motorIdx] = readCondition;
        }

        /// <summary>
        /// Sets what motors will be read.
        /// Motor count is expected to not be higher than <see cref="FlipbackResult.MOTOR_COUNT"/>.
        /// If it is higher, then it will be truncated.
        /// </summary>
        public void SetMotorsCount(int motorsCount)
        {
            // Out-of-range counts are clamped to 0..number of motors instead of rejected.
            if (motorsCount < 0)
            {
                motorsCount = 0;
            }

            if (motorsCount > _readingConditions!.Count)
            {
                motorsCount = _readingConditions.Count;
            }

            // Enables the first motorsCount slots and disables the rest, e.g. a count of 4 enables
            // slots 0-3 and disables 4-5.
            for (int index = 0; index < _readingConditions.Count; index++)
            {
                _readingConditions[index] = index < motorsCount
                    ? MotorReadCondition.Connected
                    : MotorReadCondition.Unconnected;
            }
        }

        /// <summary>
        /// Open the communication channel with the controller
        /// </summary>
        public void Open()
        {
            if (string.IsNullOrEmpty(COMport))
            {
                throw new InvalidOperationException("COM port not set.");
            }

            // Opening twice is a no-op, so the existing UART is not replaced.
            if (_isConnected)
            {
                return;
            }

            // The controller link uses even parity and carriage return as the packet delimiter.
            _uart = new Uart(COMport, Baudrate, _commDelimiter, new SerialPortProperties { Parity = Parity.Even })
            {
                ReadTimeout = _generalCommandTimeout,
            };

            // Must open not in overlapped mode as overlapped is not being tested for faster communication
            _uart.Open(false);
            _isConnected = true;
        }

        public void Close()
        {
            // Closing an unopened controller is a no-op; a port that dropped on its own is still
            // released and the controller marked disconnected, so it can be opened again.
            if (_uart is null)
            {
                return;
            }

            if (_uart.IsOpen)
            {
                _uart.Close();
            }
            _uart.Dispose();
            _isConnected = false;
        }

        /// <summary>
        /// Start the Flipback reading and get its results
        /// </summary>
        /// <param name="timeoutInSeconds">Timeout expected for flipback reading to finish in seconds</param>
        /// <returns>Results from the System Sophia readings</returns>
        public FlipbackResult GetFlipbackReading(int timeoutInSeconds = _readingTimeoutInSeconds)
        {
            // Kept across retries so a timeout result can still report the last motor readings
            // obtained.
            FlipbackResult? lastResult = null;
            SystemSophiaResponse currentStatus = SystemSophiaResponse.Timeout;

            // Up to five start attempts; exceptions are logged and count as a failed attempt.
            for (int index = 0; index < _flipbackStartRetries; index++)
            {
                // First start the flip back for getting readings
                try
                {
                    currentStatus = StartFlipbackReading();
                    // Each command is followed by a 200 ms pause before the next exchange,
                    // including after a successful start.
                    Thread.Sleep(200);
                    if (currentStatus == SystemSophiaResponse.Done)
                    {
                        break;
                    }
                }
                catch (Exception err)
                {
                    Log.Error(err, "Start flipback retry \"{Index}\" encountered an error.", index + 1);
                }
            }

            if (currentStatus != SystemSophiaResponse.Done)
            {
                Log.Error("Flipback reading could not be started. Sent {Retries} retries with no valid response.", _flipbackStartRetries);
                return new FlipbackResult(SystemSophiaResponse.Timeout);
            }

            // The loop body runs at least once even with a zero or negative timeout; elapsed time
            // is checked only after each attempt.
            int readingRetryIndex = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            do
            {
                readingRetryIndex++;
                try
                {
                    lastResult = ReadFlipbackValues(MotorOrderCollection!, MotorLabelCollection!);
                    Thread.Sleep(200);
                    if (lastResult.IsValidReading())
                    {
                        return lastResult;
                    }

                    // A judge error is final, so it returns immediately instead of polling until
                    // the timeout.
                    if (lastResult.HasJudgeError())
                    {
                        return lastResult;
                    }
                }
                catch (Exception err)
                {
                    Log.Error(err, "Flipback reading retry {Retries} encountered an error.", readingRetryIndex);
                }

            } while (stopwatch.Elapsed.TotalSeconds <= timeoutInSeconds);

            Log.Error("Flipback reading has timed out. Elapsed timeout: {TimeoutInSeconds} s.", timeoutInSeconds);
            return new FlipbackResult(SystemSophiaResponse.Timeout, lastResult?.MotorReadings);
        }

        /// <summary>
        /// Start the flip-back reading
        /// </summary>
        /// <returns>Response from the System Sophia after start the flipback</returns>
        private SystemSophiaResponse StartFlipbackReading()
        {
            // Payload is the start command followed by one '1' or '0' byte per motor slot, e.g.
            // 'A' + "111100" for four motors.
            byte[] payload = new byte[_readingConditions!.Count + 1];
            payload[0] = START_FLIPBACK_CMD;
            for (int index = 0; index < _readingConditions.Count; index++)
            {
                payload[index + 1] = ReadConditionToByte(_readingConditions[index]);
            }

            var response = SendReceive(payload, START_FLIPBACK_RESPONSE_LENGTH, _generalCommandTimeout);
            if (response.Length == 0)
            {
                throw new InvalidOperationException($"Response is empty.");
            }

            // Status codes that are neither valid nor known errors throw here, which the retry
            // loop logs and counts.
            return GetCurrentStatus(response[0]);
        }

        /// <summary>
        /// Read the flip-back values
        /// </summary>
        /// <param name="readingsOrder">The order in which to read the motors</param>
        /// <param name="labels">Labels serialized with the controller</param>
        /// <returns>Motor readings</returns>
        private FlipbackResult ReadFlipbackValues(IReadOnlyList<int> readingsOrder, IReadOnlyList<string> labels)
        {
            // Order and labels come from SetProperties; calling a reading before it fails here.
            if (readingsOrder is null)
            {
                throw new ArgumentNullException(nameof(readingsOrder));
            }

            if (readingsOrder.Count != FlipbackResult.MOTOR_COUNT)
            {
                throw new ArgumentException($"Reading order dictionary must contain {FlipbackResult.MOTOR_COUNT} elements. Elements count: {readingsOrder.Count}");
            }

            // Expecting the response with the payload and response code
            var response = SendReceive(new byte[] { READ_FLIPBACK_CMD }, READ_FLIPBACK_RESPONSE_LENGTH, _generalCommandTimeout);

            // The first value of the response should be the machine status (like BUSY, DONE, JUDGE ERROR)
            var currentStatus = GetCurrentStatus(response[0]);
            // Only Done and JudgeError carry motor data; Busy returns a result with status only so
            // the caller keeps polling.
            switch (currentStatus)
            {
                case SystemSophiaResponse.Done:
                case SystemSophiaResponse.JudgeError:
                    FlipbackMotorReading[] readings = new FlipbackMotorReading[FlipbackResult.MOTOR_COUNT];
                    for (int index = 0; index < FlipbackResult.MOTOR_COUNT; index++)
                    {
                        // the first element in the array is the controller status; so skip this and read only the motor values
                        byte rawMotorReading = response[index + 1];

                        byte? motorValue = null;
                        var motorStatus = FlipbackMotorStatus.Unknown;
                        // Bytes outside the value range that are not known status codes are kept
                        // with status Unknown and no value.
                        if (TryParseMotorValue(rawMotorReading, out byte value))
                        {
                            motorValue = value;
                            motorStatus = FlipbackMotorStatus.Correct;
                        }
                        else if (ReadingStatusDictionary.ContainsKey(rawMotorReading))
                        {
                            motorStatus = ReadingStatusDictionary[rawMotorReading];
                        }

                        int motorPosition = readingsOrder[index];
                        string? motorLabel = GetLabelFromCollection(labels, motorPosition);

                        readings[motorPosition] = new FlipbackMotorReading(motorStatus, motorValue, motorLabel);
                        // Validates against the read condition of the destination slot, so
                        // conditions are indexed by motor, not by response position.
                        ValidateMotorReading(_readingConditions!, readings, motorPosition);
                    }

                    return new FlipbackResult(currentStatus, readings);

                default:
                    return new FlipbackResult(currentStatus);
            }
        }

        /// <summary>
        /// Get the label from a collection (IReadOnlyList)
        /// </summary>
        /// <param name="labels">Labels collection</param>
        /// <param name="index">Index of the expected label</param>
        /// <returns>The label at the expected index, or null if it is null or whitespace</returns>
        private static string? GetLabelFromCollection(IReadOnlyList<string>? labels, int index)
        {
            // A missing or whitespace label becomes null, which FlipbackMotorReading stores as an
            // empty string.
            string? label = (labels != null && index < labels.Count) ? labels[index] : null;
            return string.IsNullOrWhiteSpace(label) ? null : label;
        }

        /// <summary>
        /// A method used for sending data and receiving the response.
        /// </summary>
        /// <param name="rawPayload">The command payload that SystemSophia expects.(Without STX, ETX, CMD or Checksum)</param>
        /// <param name="timeout">The maximum time in ms that this method will wait for each response byte.</param>
        /// <returns>The data payload returned by SystemSophia (whitout STX, ecCMD, ETX or Checksum).
        /// If this method is successful, the response should contain 6 motor readings.
        /// </returns>
        private byte[] SendReceive(byte[] rawPayload, byte bytesToRead, int timeout = _generalCommandTimeout)
        {
            if (rawPayload.Length == 0)
            {
                throw new InvalidOperationException("Payload is empty.");
            }

            // Spins until this thread claims the UART, so only one command-response exchange runs
            // at a time.
            do { } while (Interlocked.CompareExchange(ref _usingResource, 1, 0) == 1);
            try
            {
                byte cmd = rawPayload[0];                                   // The command byte
                byte[] message = AssembleMessage(rawPayload);               // Generate a SystemSophia protocol message
                byte[] messageBytes = new byte[bytesToRead];                // Initiallize the response array

                // not the best practice but we never know the size of the response
                // even if we know the expected response size, in case of error we may not get all expected data
                // only way to determine error is to use a timeout
                // use a preset timeout to account for this
                _uart!.ReadTimeout = timeout;

                // Drops stale bytes from any earlier exchange so they are not taken as this
                // response.
                _uart.FlushBuffers();
                _uart.SendByteArray(message, 0, (byte)message.Length);

                byte countedChecksum = 0;
                byte readByte;

                // STX has to be the 1st byte read 
                readByte = ReadByteFromUart(_uart, "STX");
                if (readByte != STX)
                {
                    throw new InvalidOperationException($"Wrong STX byte: {readByte:X2}.");
                }
                // The checksum covers STX, command, data and ETX; it is summed in a byte, so it
                // wraps modulo 256.
                countedChecksum += readByte;

                // the controller must send the expected response command
                readByte = ReadByteFromUart(_uart, "command");
                if (readByte != cmd)
                {
                    throw new InvalidOperationException($"Wrong command byte. Expected: {cmd:X2}. Actual: {readByte:X2}.");
                }
                countedChecksum += readByte;

                int dataBytesRead = 0;
                bool keepReading = true;
                while (keepReading)
                {
                    readByte = ReadByteFromUart(_uart, $"Data byte {dataBytesRead + 1}");

                    // if the byte read is an ETX, we can assume that it is the end of the message
                    if (readByte == ETX)
                    {
                        countedChecksum += readByte;
                        readByte = ReadByteFromUart(_uart, "CHKS");
                        if (countedChecksum != readByte)
                        {
                            throw new InvalidOperationException($"Invalid Checksum. Expected: {countedChecksum:X2}. Actual: {readByte:X2}");
                        }

                        keepReading = false;
                        continue;
                    }

                    // for whatever reason we have more bytes than intended - we throw an error
                    if (dataBytesRead > messageBytes.Length - 1)
                    {
                        keepReading = false;
                        throw new InvalidOperationException($"Bytes read have exceeded the number of expected bytes without reaching ETX. Expected bytes count before ETX: {bytesToRead + FORMAT_BYTES_LENGTH - 1}.");
                    }

                    // add all read data in the part of SystemSophia payload
                    messageBytes[dataBytesRead++] = readByte;
                    countedChecksum += readByte;
                }

                // if the bytes are not equal, then we may have received too many bytes in error or
                // a different response
                if (dataBytesRead != bytesToRead)
                {
                    throw new InvalidOperationException($"More or less bytes read than expected. Expected: {bytesToRead}. Actual: {dataBytesRead}.");
                }

                return messageBytes;
            }
            finally
            {
                // Released in finally so a failed exchange never leaves the UART claimed.
                Interlocked.Exchange(ref _usingResource, 0);
            }
        }

        /// <summary>
        /// Read a byte from the passed UART interface.
        /// </summary>
        /// <returns>A byte read from the UART</returns>
        private static byte ReadByteFromUart(Uart uart, string byteName)
        {
            if (uart is null)
            {
                throw new ArgumentNullException(nameof(uart));
            }

            try
            {
                return uart.ReadByte();
            }
            catch (Exception err)
            {
                // Wraps read failures with the name of the frame field being read, e.g. "STX" or
                // "Data byte 3".
                throw new InvalidOperationException($"Error reading '{byteName}' byte: {err.Message}.");
            }
        }

        /// <summary>
        /// Wraps the data in a SystemSophia protocol frame.
        /// </summary>
        private static byte[] AssembleMessage(byte[] payload)
        {
            if (payload is null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            if (payload.Length == 0)
            {
                throw new ArgumentException($"Payload cannot have length of zero.");
            }

            // Frame layout: STX, payload (command first), ETX, checksum; e.g. a 1-byte payload
            // gives a 4-byte frame.
            byte[] message = new byte[payload.Length + FORMAT_BYTES_LENGTH];
            message[0] = STX;
            Array.Copy(payload, 0, message, 1, payload.Length);
            message[message.Length - 2] = ETX;
            // The checksum covers every byte before it, STX and ETX included, modulo 256.
            message[message.Length - 1] = CalculateChecksum(message, 0, message.Length - 1);
            return message;
        }

        private static bool TryParseMotorValue(byte readByte, out byte motorValue)
        {
            motorValue = byte.MaxValue;
            // Accepts only '0'..'7'; the mask keeps the low nibble, e.g. 0x35 ('5') gives 5.
            if (readByte >= MIN_FLIPBACK_RECEIVED_VALUE && readByte <= MAX_FLIPBACK_RECEIVED_VALUE)
            {
                motorValue = (byte)(readByte & FLIPBACK_VALUE_MASK);
                return true;
            }

            return false;
        }

        private static void ValidateMotorReading(IReadOnlyList<MotorReadCondition> readingConditions, FlipbackMotorReading[] motorReadings, int index)
        {
            // Detection errors are left for the caller to report instead of throwing here.
            if (motorReadings[index].HasError())
            {
                return;
            }

            switch (readingConditions[index])
            {
                case MotorReadCondition.Connected:
                    if (!motorReadings[index].IsValidReading())
                    {
                        throw new InvalidOperationException($"Motor {index + 1} is meant to be read but its value is invalid (State = {motorReadings[index].Status}).");
                    }
                    break;

                case MotorReadCondition.Unconnected:
                    // A disabled motor must come back reported as unconnected; any other status
                    // throws, Unknown included.
                    if (!motorReadings[index].IsUnconnectedMotor())
                    {
                        throw new InvalidOperationException($"Motor {index + 1} is not meant to be read but its value has been read and valid (Value = {motorReadings[index].ReadValue}).");
                    }
                    break;

                default:
                    throw new InvalidOperationException($"Motor reading condition \"{readingConditions[index]}\" is not supported.");
            }
        }

        /// <summary>
        /// Calculate the checksum of the bytes passed in the specified array. The offset and length specify the portion of the array over which to calculate the checksum.
        /// </summary>
        /// <param name="bytesToProcess">The array of bytes to use in the checksum calculation</param>
        /// <param name="offset">The starting offset to be used when calculating the checksum</param>
        /// <param name="length">The number of bytes to use when calcuating the checksum</param>
        /// <returns>The calculated byte checksum</returns>
        private static byte CalculateChecksum(byte[] bytesToProcess, int offset, int length)
        {
            if (bytesToProcess.Length < (offset + length))
            {
                throw new InvalidOperationException($"Cannot calculate checksum. Intended offset ({offset}) and length ({length}) will reach outside the byte range (Length = {bytesToProcess.Length}).");
            }

            int checksum = 0;
            for (var arrayEntry = offset; arrayEntry < (offset + length); arrayEntry++)
            {
                checksum += bytesToProcess[arrayEntry];
            }
            // Truncating the int sum keeps its low eight bits, e.g. a sum of 0x1A3 gives 0xA3.
            return (byte)checksum;
        }

        /// <summary>
        /// Obtain the current status from SystemSophia
        /// </summary>
        private static SystemSophiaResponse GetCurrentStatus(byte responseStatus)
        {
            if (ValidResponseDictionary.ContainsKey(responseStatus))
            {
                return ValidResponseDictionary[responseStatus];
            }

            // Known controller error codes throw with their description; all other bytes throw
            // with the raw hex value.
            if (InvalidResponseDictionary.ContainsKey(responseStatus))
            {
                throw new InvalidOperationException($"An error is reported from the system: {InvalidResponseDictionary[responseStatus]}.");
            }

            throw new InvalidOperationException($"Could not parse machine response status. Status byte received: {responseStatus:X2}.");
        }

        /// <summary>
        /// Sets the motor reading condition that will be sent to the controller
        /// </summary>
        /// <param name="condition">The flip-back reading condition</param>
        /// <returns>If the condition is connected, returned value will be '1', otherwise it will be '0'</returns>
        private static byte ReadConditionToByte(MotorReadCondition condition)
        {
            // Any condition other than Connected, Unconnected included, is sent as disabled.
            return condition switch
            {
                MotorReadCondition.Connected => ENABLED_MOTOR_READING,
                _ => DISABLED_MOTOR_READING,
            };
        }
    }
}
