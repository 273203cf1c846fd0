namespace West.IO.Devices.XPort
{
    /// <summary>
    /// Status steps reported in order: connect, optional reboot wait, then receive, with the first
    /// failure ending the operation.
    /// </summary>
    public enum TcpStatus
    {
        // Read or normal write operation
        BeginningConnect,
        /// <summary>
        /// Reported when the connect timer closed the socket.
        /// </summary>
        ConnectTimeout,
        ConnectComplete,
        ConnectException,
        SendException,
        
        // Write operation only
        WaitingForReboot,
        
        /// <summary>
        /// Not raised when a reboot is enabled, since no reply is read then.
        /// </summary>
        BeginningReceive,
        /// <summary>
        /// Raised when the receive timed out.
        /// </summary>
        ReceiveTimeout,
        ReceiveComplete,
        ReceiveException
    }
}
