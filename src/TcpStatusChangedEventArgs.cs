/*
 * Pairs a TcpStatus with an optional exception for TcpStatusChangedEvent handlers; the status is
 * fixed at construction, while the error stays settable.
 */
using System;

namespace West.IO.Devices.XPort
{
    public class TcpStatusChangedEventArgs : EventArgs
    {
        private TcpStatus _status;
        private Exception _error;

        /// <summary>
        /// The configurator passes null for progress states such as BeginningConnect.
        /// </summary>
        public TcpStatusChangedEventArgs(TcpStatus status, Exception ex)
        {
            _status = status;
            _error = ex;
        }

        public TcpStatus TcpStatus
        {
            get { return _status; }
        }

        public Exception Error
        {
            get { return _error; }
            set { _error = value; }
        }
    }
}
