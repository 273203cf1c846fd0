using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace West.IO.Devices.XPort
{
    /// <summary>
    /// This class is utilized to write data to, or read data from an XPort device's configuration data.
    /// 
    /// Both operations first attempt to establish a TCP/IP connection to the XPort device operating on the TCP_PORT.
    /// When connected, the socket will send an appropriate packet to read or write data.
    /// For the write operation, the device can optionally reboot after saving the data.
    /// </summary>
    public static class XPortTcpConfigurator
    {
        #region Private Members
        /// <summary>
        /// Shared by the timer callback, CancelTcpOperation and the worker, so only one operation
        /// may use it at a time.
        /// </summary>
        private static Socket _tcpSocket;
        private static Thread _receiveThread;
        private static System.Timers.Timer _connectTimer;
        /// <summary>
        /// Set by the timer thread and read by the worker to tell a timeout close from other socket
        /// errors.
        /// </summary>
        private static volatile bool _isConnectTimeout;
        private static bool _isRebootEnabled;
        private static volatile bool _isBusy;
        private static int _receiveTimeout;
        #endregion

        /// <summary>
        /// Called on the worker thread.
        /// </summary>
        public delegate void TcpStatusChangedEventHandler(TcpStatusChangedEventArgs e);

        /// <summary>
        /// TCP_PORT that all device will be read from
        /// </summary>
        private const int TCP_PORT = 30718;

        /// <summary>
        /// Class constructor to set the defaults for the TCP reading operations
        /// </summary>
        static XPortTcpConfigurator()
        {
            // Both defaults are 1000 ms.
            _receiveTimeout = 1000;
            // Timers.Timer fires on a thread-pool thread, which closes the socket to break a hung
            // Connect.
            _connectTimer = new System.Timers.Timer(1000);
            _connectTimer.Elapsed += new ElapsedEventHandler(_connectTimer_Elapsed);
         }

        /// <summary>
        /// Event raised when the TCP Operations have starting running, or have terminated unexpectedly.  If the operation has been running normally, the 
        /// status parameter will have a value other than TcpOperationError.  If the operation has terminated, the 
        /// exception parameter will contain a value corresponding to the exception generated or TcpOperationError.
        /// </summary>
        public static event TcpStatusChangedEventHandler TcpStatusChangedEvent;

        /// <summary>
        /// Used to generate the TcpStatusChangedEvent to the parent thread
        /// </summary>
        /// <param name="e">The status data to pass to the event generator</param>
        private static void OnTcpStatusChanged(TcpStatusChangedEventArgs e)
        {
            if (TcpStatusChangedEvent != null)
            {
                TcpStatusChangedEvent(e);
            }
        }
        
        /// <summary>
        /// Indicates if the device to be configured is to reboot after configuration.  Set to true 
        /// if the device is to reboot.
        /// </summary>
        public static bool IsRebootEnabled
        {
            get { return _isRebootEnabled;  }
            set { _isRebootEnabled = value;  }
        }

        /// <summary>
        /// Indicates if the TCP operation is busy running a TCP operation.
        /// <br />
        /// If IsBusy is false, then no operation is currently active.
        /// <br />
        /// If IsBusy is true, then an operation is currently active and must be waited on.
        /// </summary>
        public static bool IsBusy
        {
            get { return _isBusy; }
        }

        /// <summary>
        /// This property specifies the number of milliseconds that will elapse before a blocking call will time out.
        /// If the timeout is too small, a normal operation could time out. If the timeout is too large, the operation
        /// may appear to hang.  The default value is 1000ms.
        /// </summary>
        public static int ReceiveTimeout
        {
            get { return _receiveTimeout; }
            set { _receiveTimeout = value; }
        }

        /// <summary>
        /// This property specifies the number of milliseconds that will elapse before a connect attempt will time out.
        /// If the timeout is too small, a normal operation could time out. If the timeout is too large, the operation
        /// may appear to hang.  The default value is 1000ms.
        /// </summary>
        public static int ConnectTimeout
        {
            // The Interval setter rejects zero or negative values.
            get { return (int)_connectTimer.Interval; }
            set { _connectTimer.Interval = value; }
        }

        /// <summary>
        /// Attempts to connect to the XPort device with the supplied device information.  If successfully connected,
        /// this routine will write the configuration data stored in given XPortDevice object to the device.
        /// This method is run asynchronously, and eventually triggers a TcpStatusChangedEvent event.
        /// </summary>
        /// <param name="device">XPortDevice class containing the IP Address and Configuration Data of the device to be
        /// written to.</param>
        public static void ConnectAndWriteAsync(XPortDevice device)
        {
            // _isBusy is set before the worker starts, so a second call is refused at once.
            if (_isBusy)
            {
                throw new InvalidOperationException("TCP Operation already in progress");
            }

            _isBusy = true;

            // Start the write operation in a separate thread, passing in the necessary device object
            _receiveThread = new Thread(new ParameterizedThreadStart(ConnectAndWrite));
            _receiveThread.Start(device);
        }

        /// <summary>
        /// Attempts to connect to and write the configuration data to the given XPortDevice object.
        /// This method is run asynchronously by ConnectAndWriteAsync method. It eventually triggers a 
        /// TcpStatusChangedEvent event when successful, told to abort, or terminated with error.
        /// </summary>
        /// <param name="parameter">XPortDevice class containing the IP Address and Configuration Data of the device to be
        /// written to.</param>
        private static void ConnectAndWrite(object parameter)
        {
            // Cleared before the connect so a stale timeout flag from an earlier run cannot
            // mislabel this one.
            _isBusy = true;
            _isConnectTimeout = false;

            XPortDevice deviceToWrite = null;

            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

            // Create the connection to the device's IP Address via TCP/IP
            try
            {
                // Create references to the method's passed parameters
                deviceToWrite = (XPortDevice)parameter;
                // Uses the address from the scan, not ConfigIPAddress.
                remoteEndPoint = new IPEndPoint(deviceToWrite.NetworkIPAddress, TCP_PORT);

                // Notify the beginning of the operation
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.BeginningConnect, null));

                // Create the TCP Socket
                _tcpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Set socket timeout in case we get an error  - as of x-Port firmware 1.4 (INDS-322), this shouldn't take long
                _tcpSocket.ReceiveTimeout = _receiveTimeout;

                // In case the Connect hangs (because connection isn't available), the reader can set this object's Connect Timeout
                _connectTimer.Start();
                // If the timer fires first, Close makes this throw, and the catch reports
                // ConnectTimeout.
                _tcpSocket.Connect(remoteEndPoint);
                // A timer that elapses between Connect returning and this Stop still closes the
                // socket.
                _connectTimer.Stop();

                // Issue completion notification
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ConnectComplete, null));
            }
            catch (SocketException e)
            {
                // Stopped on failure too, or after a refused connect it would close the next operation's socket
                _connectTimer.Stop();
                _tcpSocket?.Close();

                // When the timer calls Socket.Close(), we'll get this same exception - only notify the timeout event in that case

                if (_isConnectTimeout)
                {
                    OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ConnectTimeout, e));
                }
                else
                {
                    OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ConnectException, e));
                }

                // Each early return clears _isBusy itself, since only the final step has a
                // finally.
                _isBusy = false;
                return;
            }
            catch (Exception ex)
            {
                _connectTimer.Stop();

                // Notify the error status
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ConnectException, ex));
                _isBusy = false;
                return;

            }

            // Write the configuration data to the device
            try
            {
                // 1+3+120
                Byte[] message = new Byte[124];

                // First byte is always zero
                message[0] = 0;

                // The second byte enables or disables the device reboot.  A value of one disables reboot after saving.
                if (IsRebootEnabled)
                {
                    // Zero means reboot after saving, one means no reboot.
                    message[1] = 0x00;
                }
                else
                {
                    message[1] = 0x01;
                }

                // The third byte is always zero
                message[2] = 0;

                // 253 is to set configuration
                message[3] = 253;

                // Copy the configuration data from the XPortDevice object to the end of the packet's header
                Array.Copy(deviceToWrite.ConfigData, 0, message, 4, deviceToWrite.ConfigData.Length);

                // Layout: 0, reboot flag, 0, 253, then the 120 configuration bytes; 124 in total.
                _tcpSocket.SendTo(message, remoteEndPoint);
            }
            catch (Exception ex)
            {
                // Notify the error status
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.SendException, ex));
                _tcpSocket.Close();
                _isBusy = false;
                return;
            }

            // Wait for a response packet from the device
            try
            {
                if (IsRebootEnabled)
                {
                    // Notify the user that we're waiting for a reboot
                    OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.WaitingForReboot, null));

                    // Fixed 10 s wait, with no reply read.
                    Thread.Sleep(10000);
                    _tcpSocket.Close();

                     // Notify the completion of the configuration write in this case - it's easier
                    // to assume that the write went OK if reboot occurs...it doesn't send a response the same way it would otherwise
                    OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveComplete, null));
                }
                else
                {
                    // Expects the 4-byte acknowledge with header 251.
                    ReceiveTcpData(deviceToWrite);
                }

            }
            catch (Exception e)
            {
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveException, e));
            }
            finally
            {
                // Runs on the receive path whichever branch was taken.
                _isBusy = false;
            }
        }

        /// <summary>
        /// Attempts to connect to the XPort device with the supplied device information.  If successfully connected,
        /// this routine will read the configuration data from the device and store the pertinent information into the XPortDevice object provided.
        /// This method is run asynchronously, and eventually triggers a TcpStatusChangedEvent event.
        /// </summary>
        /// <param name="device">XPortDevice class to store configuration data into from the the remote x-Port device.</param>
        public static void ConnectAndReadAsync(XPortDevice device)
        {
            if (_isBusy)
            {
                throw new InvalidOperationException("Read Operation already in progress");
            }

            _isBusy = true;

            // Start running the work of reading the configuration data from the given x-port device
            _receiveThread = new Thread(new ParameterizedThreadStart(ConnectAndRead));
            _receiveThread.Start(device);
        }

        /// <summary>
        /// Attempts to connect to the XPort device with the supplied device information.  If successfully connected,
        /// this routine will read the configuration data from the device and store the pertinent information into the XPortDevice object provided.
        /// This method is run via a separate thread, by the ConnectAndReadAsync method. It eventually triggers a 
        /// TcpStatusChangedEvent event when successful, told to abort, or terminated with error.
        /// </summary>
        /// <param name="parameter">XPortDevice class containing the IP Address of the device to read from, and to store the result into</param>
        private static void ConnectAndRead(object parameter)
        {

            // Same connect sequence and timeout handling as ConnectAndWrite.
            _isBusy = true;
            _isConnectTimeout = false;

            // Set a reference to the XPortDevice object to write to
            XPortDevice deviceToRead = null;

            // Set up an endpoint to receive the reply
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

            // Constuct the connecting to the device's IP Address via TCP/IP
            try
            {
                // Create references to the method's passed parameters
                deviceToRead = (XPortDevice)parameter;
                remoteEndPoint = new IPEndPoint(deviceToRead.NetworkIPAddress, TCP_PORT);

                // Notify the beginning of the operation
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.BeginningConnect, null));

                // Create the TCP Socket
                _tcpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Set socket timeout in case we get an error
                _tcpSocket.ReceiveTimeout = _receiveTimeout;

                // In case the Connect hangs (because connection isn't available), the reader can set this object's Connect Timeout
                _connectTimer.Start();
                _tcpSocket.Connect(remoteEndPoint);
                _connectTimer.Stop();

                // Issue completion notification
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ConnectComplete, null));
            }
            catch (SocketException e)
            {
                // Stopped on failure too, or after a refused connect it would close the next operation's socket
                _connectTimer.Stop();
                _tcpSocket?.Close();

                // When the timer calls Socket.Close(), we'll get this same exception - only notify the timeout event in that case

                if (_isConnectTimeout)
                {
                    OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ConnectTimeout, e));
                }
                else
                {
                    OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ConnectException, e));
                }

                _isBusy = false;
                return;
            }
            catch (Exception ex)
            {
                _connectTimer.Stop();

                // Notify the error status
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ConnectException, ex));
                _isBusy = false;
                return;

            }

            // Query the device for its configuration data
            try
            {
                // Header 0xF8 requests the configuration; the reply is expected with header 249.
                Byte[] message = { 0x00, 0x00, 0x00, 0xF8 };
                _tcpSocket.SendTo(message, remoteEndPoint);
            }
            catch (Exception ex)
            {
                // Notify the error status
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.SendException, ex));
                _tcpSocket.Close();
                _isBusy = false;
                return;
            }
           

            // Notify when we've received data from the device, whether good or bad
            try
            {
                // On success this fills deviceToRead.ConfigData in place.
                ReceiveTcpData(deviceToRead);
            }
            catch (Exception e)
            {
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveException, e));
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// Event handler for the ConnectTimeout timeout
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void _connectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Set before Close so the worker's catch sees it.
            _isConnectTimeout = true;

            _connectTimer.Stop();

            // Gracefully shutdown sockets and then force low for good measure
            _tcpSocket.LingerState.Enabled = false;
            // Once the socket is closed, the Connect still blocking on the worker thread fails.
            _tcpSocket.Close();
        }

        public static void CancelTcpOperation()
        {
            if (_tcpSocket != null)
            {
                // Any blocked Connect or Receive then fails, and the worker reports the error
                // through its usual status path.
                _tcpSocket.Close();
            }
        }

        /// <summary>
        /// Reads the configuration data from the given x-Port device and saves it into the XPortDevice object provided.
        /// This method is run asynchronously by the ConnectAndReadAsync method.
        /// </summary>
        /// <param name="deviceToSaveTo">XPortDevice class containing the IP Address of the device to read from, and to store the result into</param>
        private static void ReceiveTcpData(XPortDevice deviceToSaveTo)
        {
            // Create a buffer for device response - so large due to x-Port2 bug
            Byte[] receiveBuffer = new Byte[1024];

            OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.BeginningReceive, null));
            
            try
            {
                // A single Receive; a reply split across TCP segments arrives short and is
                // reported as the wrong length.
                int bytesReceived = _tcpSocket.Receive(receiveBuffer);

                // 4 = acknowledge, 124 = data
                switch (bytesReceived)
                {
                    // Both lengths are accepted here, then checked against the header below.
                    case 4:
                    case 124:

                        // Response header 249 is the get configuration response
                        if (receiveBuffer[3] == 249)
                        {
                            // Valid receive should be 124 bytes of configuration data + response header
                            if (bytesReceived == 124)
                            {
                                // Copy the configuration data to the XPortDevice object bpassed into this method
                                Array.Copy(receiveBuffer, 4, deviceToSaveTo.ConfigData, 0, 120);
                                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveComplete, null));
                            }
                            else
                            {
                                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveException, new Exception("Read Configuration : Received data packet incorrect length")));
                            }
                        }
                        // Response header 251 is to notify the set configuration/acknowledge
                        else if (receiveBuffer[3] == 251)
                        {
                            // Valid receive should be 4 bytes of header data
                            if (bytesReceived == 4)
                            {
                                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveComplete, null));
                            }
                            else
                            {
                                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveException, new Exception("Write Configuration : Received data packet incorrect length")));
                            }
                        }

                        // Response header was unknown
                        else
                        {
                            OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveException, new Exception("Write Configuration : Received unkown header response : " + receiveBuffer[3])));
                        }
                        break;

                    // This signifies the packet was incorrect length, which is a problem
                    default:
                        OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveException, new Exception("Received data packet incorrect length")));
                        break;
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine(e.ToString());
                // The platform's own timeout code differs (10060 on Windows, 110 on Linux).
                if (e.SocketErrorCode == SocketError.TimedOut)
                {
                    OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveTimeout, e));
                }
                else
                {
                    OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveException, e));
                }
            }
            catch (Exception ex)
            {
                OnTcpStatusChanged(new TcpStatusChangedEventArgs(TcpStatus.ReceiveException, ex));
            }

         
            // Closed in every case except an exception thrown by a status handler, which the
            // caller's catch reports instead.
            _tcpSocket.Close();
        }

        /// <summary>
        /// Helper routine to convert a byte array into a readable format.
        /// </summary>
        /// <param name="b">A byte array containing data that should be made readable.</param>
        /// <returns>A String containing data from the byte array with each byte separated by a colon (":")</returns>
        public static String ByteArrayToString(byte[] b)
        {
            // Same format as XPortUdpNetworkScanner.ByteArrayToString.
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < b.Length; i++)
            {
                sb.Append(String.Format("{0:X2}", b[i]));

                if (i == b.Length - 1)
                {
                    // We're at the end, so exit before appending the colon
                    break;
                }

                sb.Append(":");
            }

            return sb.ToString();
        }
    }
}
