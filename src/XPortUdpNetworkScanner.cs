using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace West.IO.Devices.XPort
{
    /// <summary>
    /// This class is utilized to broadcast a query packet on the UDP socket.  All XPort devices on the network
    /// will respond on the same port.  Each response will be stored in a List of XPortDevice objects.
    /// </summary>
    public static class XPortUdpNetworkScanner
    
    {
        #region Private Members
        /// <summary>
        /// Replaced on every scan; CancelScan closes whichever socket was created last.
        /// </summary>
        private static Socket _udpSocket;
        private static Thread _receiveThread;
        /// <summary>
        /// Shared across scans; NetworkScan returns a copy, so a later scan leaves the caller's list
        /// alone.
        /// </summary>
        private static List<XPortDevice> _deviceList = new List<XPortDevice>();
        /// <summary>
        /// Volatile because the receive thread sets and clears it while callers poll it from other
        /// threads.
        /// </summary>
        private static volatile bool _isBusy;
        /// <summary>
        /// Applied as the socket ReceiveTimeout, so a scan ends after this many milliseconds with
        /// no reply, not this many milliseconds in total.
        /// </summary>
        private static int _scanTimeout = 1000;
        private static IPAddress _broadcastAddress = IPAddress.Broadcast;
        #endregion

        /// <summary>
        /// UDP Port number that all device will respond on.
        /// </summary>
        private const int UDP_PORT = 30718;

        /// <summary>
        /// Raised on the receive thread, not the caller's thread.
        /// </summary>
        public delegate void DeviceDetectedEventHandler(XPortDevice device);
        /// <summary>
        /// Receives null when the scan ended by timeout or socket close, and the exception
        /// otherwise.
        /// </summary>
        public delegate void ScanCompleteEventHandler(Exception ex);

        /// <summary>
        /// Indicates if the NetworkScan is currently busy running an operation.
        /// <br />
        /// If IsBusy is false, then no operation is currently active.
        /// <br />
        /// If IsBusy is true, then an operation is currently active and just be waited on.
        /// </summary>
        public static bool IsBusy
        {
            get { return _isBusy; }
        }

        /// <summary>
        /// This property specifies the number of milliseconds that will elapse before the Network Scan 
        /// operation will be considered complete.  This timeout is useful in order to wait for enough time 
        /// in order to catch all responses from the XPort devices on the network.  If the timeout is too 
        /// small, some responses may not be caught.  If the timeout is too large, the operation may appear 
        /// to hang.  The default value is 1000ms.
        /// </summary>
         public static int ScanTimeout
        {
             get { return _scanTimeout; }
             set { _scanTimeout = value; }
        }

        /// <summary>
        /// This property specifies the address the query is sent to.  The default value is IPAddress.Broadcast.
        /// </summary>
        public static IPAddress BroadcastAddress
        {
            get { return _broadcastAddress; }
            set { _broadcastAddress = value; }
        }

        /// <summary>
        /// Sends out a UDP broadcast query in order to detect XPort devices on the network.  This routine waits 
        /// until all XPort devices have finished responding before returning.  Use the Synchronous version of this
        /// function if the remainder of the current program flow requires the response data.  Use the Asynchrounous 
        /// version in order to continue to the remainder of the program flow without waiting for the response data.
        /// </summary>
        /// <returns>Returns a list of XPortDevice objects corresponding to each responding XPort device.</returns>
        public static List<XPortDevice> NetworkScan()
        {
            // Also cleared again by the receive thread, so the list starts empty either way.
            _deviceList.Clear();

            // Kick off the async scan
            NetworkScanAsync();

            // Give the operation time to start up asynchronously
            Thread.Sleep(50);

            // _isBusy is set before the receive thread starts, so this loop waits for it to end.
            while (IsBusy)
            {
                Thread.Sleep(10);
            }

            // A copy, since the next scan clears and refills the shared list.
            return new List<XPortDevice>(_deviceList);
        }

        /// <summary>
        /// Sends out a UDP broadcast query in order to detect XPort devices on the network.  This routine returns 
        /// immediately to allow the remainder of the program flow to continue.  Use this version if the program flow 
        /// does not depend on the response data.  Use the Synchronous version to wait for the response data before 
        /// continuing.
        /// </summary>
        public static void NetworkScanAsync()
        {
            // _isBusy is set before the receive thread starts, so a second call is refused at once.
            if (_isBusy)
            {
                throw new InvalidOperationException("Scan already in progress");
            }

            // UDP message to request information - all values are 0 except for last bit, which is 11110110 (0xF6)
            Byte[] message = new Byte[4] { 0x00, 0x00, 0x00, 0xF6 };

            // Create a UDP Socket (Connectionless)
            _udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Allow for broadcasting
            _udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            // Set the receive timeout
            _udpSocket.ReceiveTimeout = _scanTimeout;

            // Send to all hosts on this subnet
            _udpSocket.SendTo(message, new IPEndPoint(_broadcastAddress, UDP_PORT));

            _isBusy = true;
            // Spawn a thread in order to handle replies
            _receiveThread = new Thread(new ThreadStart(ReceiveUdpData));
            // From here the thread owns _udpSocket and closes it when the loop ends.
            _receiveThread.Start();
        }

        /// <summary>
        /// Closes the socket in order to terminate the Network Scan operation.  Calling this routine is necessary 
        /// when using the asynchronous network scan version in order to stop listening on the network.
        /// </summary>
        public static void CancelScan()
        {
            // Null only before the first scan; closing an already closed socket again is harmless
            // here.
            if (_udpSocket != null)
            {
                // This will terminate the blocked call on the receive thread
                _udpSocket.Close();
            }
        }

        /// <summary>
        /// This routine handles UDP data responses. It executes in a spawned thread.
        /// </summary>
        private static void ReceiveUdpData()
        {
            // This should already be true, but set it for completeness in case a previous thread was aborted
            _isBusy = true;

            // Each reply is appended as it arrives, so a device that answers twice appears twice.
            _deviceList.Clear();

            // Create a buffer for device responses
            Byte[] receiveBuffer = new Byte[1024];

            // Create an endpoint in order to obtain sender IP info
            EndPoint senderRemote = new IPEndPoint(IPAddress.Any, 0);

            // The loop has no normal exit; it ends only through the receive timeout or the socket
            // being closed, both of which raise.
            try
            {
                // Each pass blocks for up to _scanTimeout ms, so every reply restarts the wait.
                while (true)
                {
                    // Blocking call
                    _udpSocket.ReceiveFrom(receiveBuffer, SocketFlags.None, ref senderRemote);

                    // Create a new device object
                    XPortDevice newDevice = new XPortDevice();

                    // Extract the responding IP info into the device object
                    newDevice.NetworkIPAddress = ((IPEndPoint)senderRemote).Address;

                    // Extract the MAC address info into the device object
                    // NOTE: This tenative acceptable method copies 6 bytes in the UDP response beginning at byte 24
                    //       starting with 0 index - this is specified in the protocol in the
                    //       x-Port IAP User Guide: 900-530 Rev A
                    Array.Copy(receiveBuffer, 24, newDevice.MACAddress.Bytes, 0, 6);

                    // Fire the event to notify the listener that a device was detected
                    OnDeviceDetected(newDevice);

                    // Added after the event fires, so a handler never sees the device in the list
                    // yet.
                    _deviceList.Add(newDevice);
                }
            }
            catch (SocketException e)
            {
                // This exception will be called upon closing the socket or the receive timeout, and is the standard way to end the asynchronous network scan; any other socket error is passed on
                OnScanComplete(e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.Interrupted ? null : e);
            }
            catch (ObjectDisposedException)
            {
                // This exception will be called upon unexpected closure of the socket
                OnScanComplete(null);
            }
            catch (Exception e)
            {
                // This exception shouldn't occur, but just send the even notificaiton with error data
                OnScanComplete(e);
                // Runs after the completion event, so handlers see the exception before it is
                // logged.
                Console.WriteLine(e.ToString());
            }

            // Also closes the socket in the timeout case, where nothing else would.
            _udpSocket.Close();

            // Cleared last, so NetworkScan returns only after the socket is closed and the list is
            // final.
            _isBusy = false;
        }

        /// <summary>
        /// Event raised when the NetworkScan detects a device in response to the query.
        /// </summary>
        public static event DeviceDetectedEventHandler DeviceDetectedEvent;
        /// <summary>
        /// Event raised when the NetworkScan has completed.  If the operation has closed normally, the 
        /// exception parameter will have a value of null.  If the operation has ended unexpectedly, the 
        /// parameter will contain a value corresponding to the exception generated.
        /// </summary>
        public static event ScanCompleteEventHandler ScanCompleteEvent;

        /// <summary>
        /// Handlers run on the receive thread, and an exception thrown by one ends the scan through
        /// the general catch.
        /// </summary>
        private static void OnDeviceDetected(XPortDevice device)
        {
            if (DeviceDetectedEvent != null)
            {
                DeviceDetectedEvent(device);
            }
        }

        /// <summary>
        /// Called exactly once per scan, from whichever catch ends the loop.
        /// </summary>
        private static void OnScanComplete(Exception ex)
        {
            if (ScanCompleteEvent != null)
            {
                ScanCompleteEvent(ex);
            }
        }

        /// <summary>
        /// Helper routine to convert a byte array into a readable format.
        /// </summary>
        /// <param name="b">A byte array containing data that should be made readable.</param>
        /// <returns>A String containing data from the byte array with each byte separated by a colon (":")</returns>
        public static String ByteArrayToString(byte[] b)
        {
            // An empty array gives an empty string, and a null array throws.
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < b.Length; i++)
            {
                // Two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0A:FF".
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
