using System;
using System.Collections.Generic;
using System.Text;
using Modbus;
using Modbus.Device;
using System.Threading;
using System.Net.Sockets;

namespace West.IO.Devices.XPort
{
    /// <summary>
    /// Reads the serial number, manufacture date and contact lines over Modbus/TCP on a worker
    /// thread.
    /// </summary>
    public static class XPortModbusReader
    {
        /// <summary>
        /// Modbus Port that all device will be read on
        /// </summary>
        private const int MTCP_PORT = 502;

        /// <summary>
        /// Thread to execute the read tasks in
        /// </summary>
        private static Thread workerThread;

        /// <summary>
        /// Delegate for ReadModbusParametersCompleteEvent
        /// </summary>
        /// <param name="ex"></param>
        public delegate void ReadModbusParametersCompleteEventHandler(Exception ex);

        /// <summary>
        /// Event raised when the Modbus Operations have completed.  If the operation has closed normally, the 
        /// exception parameter will have a value of null.  If the operation has ended unexpectedly, the 
        /// parameter will contain a value corresponding to the exception generated.
        /// </summary>
        public static event ReadModbusParametersCompleteEventHandler ReadModbusParametersCompleteEvent;

        /// <summary>
        /// Used to generate the ReadModbusParametersCompleteEvent to the parent thread
        /// </summary>
        /// <param name="ex">Any exceptions to pass to the event generator</param>
        private static void OnReadModbusParametersComplete(Exception ex)
        {
            // Raised on the worker thread.
            if (ReadModbusParametersCompleteEvent != null)
            {
                ReadModbusParametersCompleteEvent(ex);
            }
        }

        /// <summary>
        /// Indicates if the XPortReadModbusParameters is currently busy running an operation.
        /// <br />
        /// If IsBusy is false, then no operation is currently active.
        /// <br />
        /// If IsBusy is true, then an operation is currently active and just be waited on.
        /// </summary>
        
        private static volatile bool _isBusy;
        /// <summary>
        /// As in the scanner, _isBusy is set before the thread starts, so a second call is refused
        /// at once.
        /// </summary>
        public static bool IsBusy
        {
            get { return _isBusy; }
        }

        /// <summary>
        /// Reads into the ModbusSerialNumber, ModbusDOM, and ModbusContactAddress properties of the XPortDevice object passed into it.
        /// This routine returns immediately; the ReadModbusParametersCompleteEvent is raised when all read operations have finished.
        /// </summary>
        /// <param name="device">The XPortDevice object to execute the read operations on</param>
        public static void ReadModbusParametersAsync(XPortDevice device)
        {
            // Throws instead of queueing the request.
            if (IsBusy)
            {
                throw new InvalidOperationException("An operation is already in progress");
            }

            _isBusy = true;
           
            //Start the Read Modbus Parameters in a separate thread
            workerThread = new Thread(new ParameterizedThreadStart(ReadModbusParameters));
            // The thread writes into the caller's device object while it runs.
            workerThread.Start(device);
            
        }

        /// <summary>
        /// Reads into the ModbusSerialNumber, ModbusDOM, and ModbusContactAddress properties of the XPortDevice object passed into it.
        /// </summary>
        /// <param name="args">The XPortDevice object passed in executed as an object</param>
        /// <remarks>
        /// This routine is run in a separate thread.
        /// </remarks>
        private static void ReadModbusParameters(object args)
        {
            // READING SERIAL NUMBER

            Exception toThrow = null;
            try
            {
                // Create the XPortDevice object to modify from the passed in object
                XPortDevice xPortDevice = (XPortDevice)args;

                // Create the TCP Connection.
                using (TcpClient client = new TcpClient(xPortDevice.NetworkIPAddress.ToString(), MTCP_PORT))
                {

                    // Default ReceiveTimeout is 1000, which is not even close to enough for
                    // sending a modbus packet and receiving the response through TCP
                    client.ReceiveTimeout = 5000;

                    // Create the Modbus TCP Master from the above connection
                    ModbusTcpMaster modbusTcpMaster = ModbusTcpMaster.CreateTcp(client);

                    // Serial number is 210:213, or address 210 repeated 4 times (each time for one of the 4 registers holding a digit of the serial number)
                    ushort[] wordArray = modbusTcpMaster.ReadHoldingRegisters(210, 4);

                    // Create a StringBuilder class to contain the contruction of the serial number
                    StringBuilder sb = new StringBuilder();

                    // Extract each register in the word array that holds the serial number digits
                    for (int i = 0; i < 4; i++)
                    {

                        // Extract the MSB digits first
                        // The first two digits are a decimal number, so append as such with no format flags
                        if (i <= 1)
                        {
                            // Zero-padded to 4 decimal digits, e.g. 12 gives "0012".
                            sb.Append(wordArray[i].ToString("0000"));
                        }

                        // The second two digits are negative hex and so must be shown with a "-" flag
                        else if (i > 1)
                        {
                            // The leading "-" is a literal character, e.g. 5 gives "-005".
                            sb.Append(wordArray[i].ToString("-000"));
                        }
                    }

                    // Store the constructed serial number into the XPortDevice object
                    xPortDevice.ModbusSerialNumber = sb.ToString();

                    // READING DATE OF MANUFACTURE

                    // Date of Manufacture is 370:72, or address 370 repeated 3 times (each time for one of the 3 registers holding a digit of the DOM)
                    wordArray = modbusTcpMaster.ReadHoldingRegisters(370, 3);
                    
                    // The first register holds the DAY, the second holds the MONTH, and the third holds the YEAR
                    // NOTE: We aren't doing anything to validate these two aren't in reverse order such as Month:Day:Year
                    xPortDevice.ModbusDOM = new DateTime(wordArray[2], wordArray[1], wordArray[0]);

                    // READING CONTACT ADDRESS

                    // Contact address is 400:490, seven lines of 13 registers, line i starting at register 400 + 13 * i
                    // Because we will get the full register back each time, which is 16 bits per register, we'll get back 
                    // 26 bytes. Two bytes are not used, so we'll strip them out by reading one register less than 
                    // Web Studio writes for each line in the Modbus Server.

                    for (int i = 0; i < 7; i++)
                    {
                        // Read the register into the wordArray
                        wordArray = modbusTcpMaster.ReadHoldingRegisters((ushort)(400 + 13 * i), 13);

                        // Swapping each register to big-endian keeps the ASCII characters in
                        // order; trailing NUL padding is removed.
                        // The decoded contact address line is written to the appropiate value in the array
                        xPortDevice.ModbusContactAddress[i] = Encoding.ASCII.GetString(WordArrayToByteArray(wordArray, true)).Trim('\0');

                    }
                }
            }
            catch (Exception e)
            {
                // The Modbus library apparently doesn't set the default read timeout, and can take up to ~2.5 mins to timeout
                toThrow = new TimeoutException("Modbus/TCP operation timed out", e);
                // Every failure, including a bad date or a refused connection, is reported as a
                // TimeoutException with the real cause as the inner exception.
            }

            // Ensure we don't thow an exception because this is not set to false if connection is timeout
            _isBusy = false;

            // Report the event and it's completion to the parent thread once, after _isBusy is
            // cleared, so a handler may start the next read
            OnReadModbusParametersComplete(toThrow);
        }

        /// <summary>
        /// Converts a set of 16-bit unsigned integers to a byte array
        /// </summary>
        /// <param name="wordArray">The array of unsigned integers that should be converted</param>
        /// <param name="swapBytes">A boolean value indicating whether to swap the least and most significant bytes (swapBytes = true), or just write the values in order (false)</param>
        /// <returns>A byte array of the converted data</returns>
        public static byte[] WordArrayToByteArray(UInt16[] wordArray, Boolean swapBytes)
        {
            // Output is twice the input length, e.g. {0x4142} with swap gives {0x41, 0x42}.
            List<byte> byteArray = new List<byte>();

            foreach (UInt16 wordItem in wordArray)
            {
                // Convert the unsigned int to a LSB-MSB byte array
                byte[] bytes = BitConverter.GetBytes(wordItem);

                // BitConverter returns low byte first on little-endian hosts, so the reverse gives
                // high byte first.
                if (swapBytes)
                {
                    Array.Reverse(bytes);
                }

                byteArray.AddRange(bytes);
            }

            return byteArray.ToArray();
        }
    }
}
