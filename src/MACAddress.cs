using System;

namespace West.IO.Devices.XPort
{
    /// <summary>
    /// Holds six bytes; Bytes exposes the array so the scanner can copy into it directly.
    /// </summary>
    public class MACAddress
    {
        private Byte[] _bytes = new byte[6];

        /// <summary>
        /// A 6-byte array containing the MAC address
        /// </summary>
        public Byte[] Bytes
        {
            get { return _bytes; }
        }

        /// <summary>
        /// Gets or sets the 5th byte of the MAC address
        /// </summary>
        public Byte MACByte5
        {
            get { return _bytes[4]; }
            set { _bytes[4] = value; }
        }

        /// <summary>
        /// Gets or sets the 6th byte of the MAC address
        /// </summary>
        public Byte MACByte6
        {
            get { return _bytes[5]; }
            set { _bytes[5] = value; }
        }

        public override string ToString()
        {
            String tmpString = string.Empty;

            for (int i = 0; i < Bytes.Length; i++)
            {
                // Uppercase hex separated by colons, e.g. "00:20:4A:12:34:56".
                tmpString += String.Format("{0:X2}", Bytes[i]);

                if (i == Bytes.Length - 1)
                {
                    break;
                }
                tmpString += ":";
            }
            return tmpString;
        }
    }
}
