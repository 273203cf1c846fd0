using System;
using System.Text;
using System.Net;
using System.Collections;

namespace West.IO.Devices.XPort
{
    /// <summary>
    /// Holds one scanned device: its network identity, a 120-byte configuration image whose fields
    /// the properties decode, and values read over Modbus.
    /// </summary>
    public class XPortDevice : ICloneable
    {
        private string _name = "Graphical Controller";
        private IPAddress _networkIPAddress = new IPAddress(new byte[4]);
        private MACAddress _macAddress = new MACAddress();
        /// <summary>
        /// Fixed at 120 bytes; ConfigData exposes this array itself, so callers edit it in place.
        /// </summary>
        private byte[] _configData = new byte[120];
        private string _modbusSerialNumber;
        private DateTime _modbusDom;
        /// <summary>
        /// Seven lines, filled one per line by XPortModbusReader.
        /// </summary>
        private string[] _modbusContactAddress = new string[7];

        #region Device Name
        /// <summary>
        /// Human-readable device name
        /// </summary>
        public string DeviceName
        {
            get { return _name; }
            set { _name = value; }
        }
        #endregion

        #region Device IP Address
        /// <summary>
        /// The IP Address of this device as retrieved from the last Network Scan response
        /// </summary>
        public IPAddress NetworkIPAddress
        {
            get { return _networkIPAddress; }
            set { _networkIPAddress = value; }
        }
        #endregion

        #region Device MAC Address
        /// <summary>
        /// Reference to the MACAddress object containing the MAC address bytes
        /// </summary>
        public MACAddress MACAddress
        {
            get { return _macAddress; }
            set { _macAddress = value; }
        }
        #endregion

        #region Configuration Data
        /// <summary>
        /// Byte array holding the configuration data to program the x-Port device.  Reading/Writing is handled
        /// by the XPortTcpConfigurator class.  The data must not exceed 120bytes.
        /// </summary>
        public Byte[] ConfigData
        {
            get { return _configData; }
        }

        /// <summary>
        /// Internal method to set the ConfigData byte array
        /// </summary>
        /// <param name="b">Source byte array from which to supply the configuration data</param>
        private void SetConfigData(Byte[] b)
        {
            // Configuration data must be 120 bytes
            if (b.Length != 120)
            {
                // Only exact 120-byte input is accepted, since the copy below always copies the
                // whole 120 bytes.
                throw new ArgumentException(string.Format("The configuration data size should be 120 bytes, {0} bytes found", b.Length));
            }

            // Transfer the configuration data to the config array.
            Array.Copy(b, 0, _configData, 0, _configData.Length);
        }
        #endregion

        #region IP Address
        /// <summary>
        /// Obtains or specifies the IP address programmed on the device via getting/setting portion of the configuration data
        /// IP Address corresponds to byte 1-4
        /// </summary>
        public IPAddress ConfigIPAddress
        {
            get
            {
                byte[] b = new byte[4];
                // Bytes 0 to 3 of the image, in network order.
                Array.Copy(_configData, 0, b, 0, 4);         
                return new IPAddress(b);
            }

            set
            {
                Byte[] ipAddress = value.GetAddressBytes();

                // Copies only as many bytes as the address has; an IPv6 value would run past the
                // four bytes this field uses.
                Array.Copy(ipAddress, 0, _configData, 0, ipAddress.Length);
            }
        }
        #endregion

        #region Baud Rate
        /// <summary>
        /// Obtains or specifies the BaudRate programmed on the device.
        /// The value corresponds to byte 9 of the get/set configuration
        /// </summary>
        public BaudRate BaudRate
        {
            // Raw byte cast, so an unknown code becomes an undefined BaudRate value instead of
            // throwing.
            get { return (BaudRate)_configData[17]; }
            set { _configData[17] = (byte)value; }
        }
        #endregion

        #region Data Bits
        /// <summary>
        /// Obtains or specifies the DataBits programmed on the device.
        /// The Value corresponds to bits 3:2 or Byte 8 of the get/set configuration
        /// </summary>
        public DataBits DataBits
        {
            // Bits 2 and 3 of byte 16 (mask 0x0C); e.g. 0x4C masks to 0x0C, which is Eight.
            get
            {
                // Get the entire byte
                byte db = _configData[16];

                // Remove MSB bits via an AND
                db &= (byte)DataBits.Eight;

                // Perform a switch operation to set the correct value
                switch (db)
                {

                    // Both 0x00 and 0x04 fall to the default and throw, so a fresh zeroed image
                    // cannot be read here.
                    case (byte)DataBits.Seven:
                        {
                            return DataBits.Seven;
                        }

                    case (byte)DataBits.Eight:
                        {
                            return DataBits.Eight;
                        }

                    default:
                        {
                            // We should never make it to this point
                            throw new Exception("Invalid Databits value");
                        }
                }
            }

            // Replaces bits 2 and 3 and leaves the stop and parity bits in byte 16 unchanged.
            set
            {
                // Local byte to hold the DataBits value
                byte db = 0;

                // This byte holds a mask to preserve the necessary bits
                byte mask = (byte)DataBits.Eight;

                // Set the byte with the appropiate value
                switch (value)
                {
                    // The values match the enum members, so Seven writes 0x08.
                    case DataBits.Seven:
                        {
                            // Set bit via mask
                            db = (byte)DataBits.Seven;
                            break;
                        }

                    case DataBits.Eight:
                        {
                            // Set bit via mask
                            db = (byte)DataBits.Eight;
                            break;
                        }

                    default:
                        {
                            // Throw an exception for invalid value
                            throw new Exception("Invalid Databits value");
                        }
                }

                // Get the current value in the array
                byte currentValue = _configData[16];

                // Cut the bits that we're changing/preserving out
                currentValue &= (byte)~mask;

                // Mask with the preserved and new bits
                currentValue |= db;

                // Set the masked data in the configuration array
                _configData[16] = currentValue;
            }
        }
        #endregion

        #region Stop Bits
        /// <summary>
        /// Obtains or specifies the StopBits programmed on the device.
        /// The value corresponds to bits 7:6 OR Byte 8 of the get/set configuration.
        /// </summary>
        public StopBits StopBits
        {
            // Bits 6 and 7 of byte 16 (mask 0xC0); e.g. 0x4C masks to 0x40, which is One.
            get
            {
                // Get the entire byte
                byte sb = _configData[16];

                // Remove LSB bits via an AND
                sb &= (byte)StopBits.Two;

                // Perform a switch operation to set the correct value
                switch (sb)
                {

                    // 0x00 and 0x80 fall to the default and throw.
                    case (byte)StopBits.One:
                        {
                            return StopBits.One;
                        }

                    case (byte)StopBits.Two:
                        {
                            return StopBits.Two;
                        }

                    default:
                        {
                            // We should never make it to this point
                            throw new Exception("Invalid stopbits value");
                        }
                }
            }

            // Replaces bits 6 and 7 only; e.g. Two on 0x4C gives 0xCC.
            set
            {
                // Local byte to hold the StopBits value
                byte sb = 0;

                // This byte holds a mask to preserve the necessary bits
                byte mask = (byte)StopBits.Two;

                // Set the byte with the appropiate value
                switch (value)
                {
                    case StopBits.One:
                        {
                            // Set bit via mask
                            sb = (byte)StopBits.One;
                            break;
                        }

                    case StopBits.Two:
                        {
                            // Set bit via mask
                            sb = (byte)StopBits.Two;
                            break;
                        }

                    default:
                        {
                            // Throw an exception for invalid value
                            throw new Exception("Invalid stopbits value");
                        }
                }

                // Get the current value in the array
                byte currentValue = _configData[16];

                // Cut the bits that we're changing/preserving out
                currentValue &= (byte)~mask;

                // Mask with the preserved and new bits
                currentValue |= sb;

                // Set the masked data in the configuration array
                _configData[16] = currentValue;
            }
        }
        #endregion

        #region Parity
        /// <summary>
        /// Obtains or specifies the Parity programmed on the device.
        /// The value corresponds to bits 5:4 OR Byte 8 of the get/set configuration. 
        /// </summary>
        public Parity Parity
        {
            // Bits 4 and 5 of byte 16 (mask 0x30); 0x20 is not a member and throws.
            get
            {
                // Get the entire byte
                byte parity = _configData[16];

                // Remove MSB bits via an AND
                parity &= (byte)Parity.Even;

                // Perform a switch operation to set the correct value
                switch (parity)
                {

                    case (byte)Parity.None:
                        {
                            return Parity.None;
                        }

                    case (byte)Parity.Odd:
                        {
                            return Parity.Odd;
                        }

                    case (byte)Parity.Even:
                        {
                            return Parity.Even;
                        }

                    default:
                        {
                            // We should never make it to this point
                            throw new Exception("Invalid parity value");
                        }
                }
            }

            // Replaces bits 4 and 5 only; e.g. Odd on 0x4C gives 0x5C.
            set
            {
                // Local byte to hold the Parity value
                byte par = 0;

                // This byte holds a mask to preserve the necessary bits
                byte mask = (byte)Parity.Even;

                // Set the byte with the appropiate value
                switch (value)
                {
                    case Parity.None:
                        {
                            // Set bit via mask
                            par = (byte)Parity.None;
                            break;
                        }

                    case Parity.Odd:
                        {
                            // Set bit via mask
                            par = (byte)Parity.Odd;
                            break;
                        }

                    case Parity.Even:
                        {
                            // Set bit via mask
                            par = (byte)Parity.Even;
                            break;
                        }

                    default:
                        {
                            // Throw an exception for invalid value
                            throw new Exception("Invalid parity value");
                        }
                }

                // Get the current value in the array
                byte currentValue = _configData[16];

                // Cut the bits that we're changing/preserving out
                currentValue &= (byte)~mask;

                // Mask with the preserved and new bits
                currentValue |= par;

                // Set the masked data in the configuration array
                _configData[16] = currentValue;
            }
        }
        #endregion

        /// <summary>
        /// Obtains or specifies the Modbus Serial Number programmed on the device.
        /// The value corresponds to registers 210:213 of modbus server 1.
        /// </summary>
        public string ModbusSerialNumber
        {
            // Null until XPortModbusReader fills it in.
            get { return _modbusSerialNumber; }
            set { _modbusSerialNumber = value; }
        }

        /// <summary>
        /// Obtains or specifies the Modbus Date of Manufacture parameter programmed on the device.
        /// The value corresponds to registers 370:372 of modbus server 1.
        /// </summary>
        public DateTime ModbusDOM
        {
            // DateTime.MinValue until read.
            get { return _modbusDom; }
            set { _modbusDom = value; }
        }

        /// <summary>
        /// Obtains or specifies the Modbus Contact Address parameter programmed on the device.
        /// The value corresponds to registers 400:490 of modbus server 1.
        /// </summary>
        public String[] ModbusContactAddress
        {
            // No setter; callers change the lines in place.
            get { return _modbusContactAddress; }
        }

        /// <summary>
        /// Returns whether two XPortDevice objects are equal to one another.
        /// </summary>
        /// <param name="obj">An object to compare for equality.</param>
        /// <returns>A boolean value indicating whether the two objects are equal.</returns>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                // Compares the configuration image, name, last two MAC bytes and network address;
                // the Modbus fields are not part of equality.
                return false;
            }

            // If parameter cannot be cast to XPortDevice return false.
            XPortDevice d = obj as XPortDevice;

            // Checkes to confirm both objects in fact are XPortDevice objects
            if (d == null || GetType() != obj.GetType())
            {
                return false;
            }

            // Check each byte in the ConfigData array for equality
            for (int i = 0; i < ConfigData.Length; i++)
            {
                // Byte by byte, because arrays compared directly would only match when they are
                // the same instance.
                if (ConfigData[i] != d.ConfigData[i])
                {
                    return false;
                }
            }

            // Check each of the device names for equality
            if (DeviceName != d.DeviceName)
            {
                return false;
            }

            // We don't need to check bytes 0:3 of the MAC address since they are just the vendor prefix
            // so just check the last bytes of the MAC address for equality
            if (MACAddress.MACByte5 != d.MACAddress.MACByte5) 
            {
                return false;
            }

            // Check the MAC address for equality
            if (MACAddress.MACByte6 != d.MACAddress.MACByte6)
            {
                return false;
            }

            // Lastly check to ensure the IP addresses are equal
            if (!Object.Equals(NetworkIPAddress, d.NetworkIPAddress))
            {
                return false;
            }

            // If all checks pass, return true
            return true;
        }

        /// <summary>
        /// Returns a hash code of fields that Equals compares, so equal devices hash equal
        /// </summary>
        /// <returns>Returns an int for hash code</returns>
        public override int GetHashCode()
        {
            // The name, the last two MAC bytes and the network address, all compared by Equals.
            return HashCode.Combine(DeviceName, MACAddress.MACByte5, MACAddress.MACByte6, NetworkIPAddress); 
        }

        #region ICloneable Members
        /// <summary>
        /// Creates a clone of this XPortDevice object
        /// </summary>
        /// <returns>A cloned object of the XPortDevice class</returns>
        public object Clone()
        {
            // Copies ConfigData and the contact lines into the clone's own arrays.
            XPortDevice newDevice = new XPortDevice();

            // Copy the ConfigData
            Array.Copy(ConfigData, newDevice.ConfigData, ConfigData.Length);

            // Copy the DeviceName
            newDevice.DeviceName = DeviceName;

            // Copy the NetworkIPAddress
            newDevice.NetworkIPAddress = NetworkIPAddress;

            // Copy the MacAddress
            newDevice.MACAddress = MACAddress;

            // Copy the Modbus Serial Number
            newDevice.ModbusSerialNumber = ModbusSerialNumber;

            // Copy the Modbus DOM
            newDevice.ModbusDOM = ModbusDOM;

            // Copy the Modbus Contact Address Array
            Array.Copy(ModbusContactAddress, newDevice.ModbusContactAddress, ModbusContactAddress.Length);
            
            // The IPAddress and strings are shared with the original as well.
            return newDevice;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Helper function that will return a string representing the encoded contents of the
        /// byte parameter in binary format.  This will be used to show the set options of the
        /// DataBits, Parity, and StopBits on the main form.
        /// </summary>
        /// <param name="b">The byte to give a representation of in binary format</param>
        /// <returns>A string representing the binary format of the input byte in readable format</returns>
        public static String CreateBitString(byte b)
        {
            // Bits are shown from high to low, e.g. 0x4C gives "0:1:0:0:1:1:0:0".
            StringBuilder sb = new StringBuilder();

            // BitArray index 0 is the least significant bit, which is why the loop counts down.
            BitArray bits = new BitArray(new byte[] { b });

            for (int i = 7; i >= 0; i--)
            {
                if (bits[i])
                {
                    sb.Append("1");
                }
                else
                {
                    sb.Append("0");
                }

                if (i == 0)
                {
                    // We're at the end, so exit before appending the colon
                    break;
                }

                sb.Append(":");
            }

            return sb.ToString();
        }
        #endregion
    }
}
