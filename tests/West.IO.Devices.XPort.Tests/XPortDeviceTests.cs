/*
 * Unit tests of XPortDevice and its formatting helpers that need no network. They set raw
 * configuration bytes and check the decoded properties, then set properties and check which bits
 * change. They also pin down which fields decide equality and hashing, and that Clone gets its own
 * configuration array.
 */
using System;
using System.Collections.Generic;
using System.Net;
using West.IO.Devices.XPort;
using Xunit;

namespace West.IO.Devices.XPort.Tests
{
    public class XPortDeviceTests
    {
        [Fact]
        public void ConfigurationFieldsDecodeAndEditTheirOwnBits()
        {
            XPortDevice device = new XPortDevice();
            device.ConfigData[0] = 10;
            device.ConfigData[3] = 3;
            // Byte 16 0x4C is 0100 1100. By the asserts below, bits 2-3 hold data bits (11 =
            // eight), bits 4-5 hold parity (00 = none) and bits 6-7 hold stop bits (01 = one).
            // Byte 17 0x08 means 115200 baud.
            device.ConfigData[16] = 0x4C;
            device.ConfigData[17] = 0x08;

            Assert.Equal(IPAddress.Parse("10.0.0.3"), device.ConfigIPAddress);
            Assert.Equal(BaudRate.BR_115200, device.BaudRate);
            Assert.Equal(DataBits.Eight, device.DataBits);
            Assert.Equal(Parity.None, device.Parity);
            Assert.Equal(StopBits.One, device.StopBits);

            device.ConfigIPAddress = IPAddress.Parse("192.168.1.20");
            device.BaudRate = BaudRate.BR_9600;
            Assert.Equal(new byte[] { 192, 168, 1, 20 }, device.ConfigData[0..4]);
            Assert.Equal(0x02, device.ConfigData[17]);

            // Each setter changes only its own field: Odd sets 0x10 (0x4C to 0x5C), Two sets 0x80
            // (to 0xDC), Seven clears 0x04 (to 0xD8) and Even adds 0x20 (to 0xF8).
            device.Parity = Parity.Odd;
            Assert.Equal(0x5C, device.ConfigData[16]);
            device.StopBits = StopBits.Two;
            Assert.Equal(0xDC, device.ConfigData[16]);
            device.DataBits = DataBits.Seven;
            Assert.Equal(0xD8, device.ConfigData[16]);
            device.Parity = Parity.Even;
            Assert.Equal(0xF8, device.ConfigData[16]);
        }

        [Fact]
        public void BitsOfByte16ThatMatchNoMemberThrow()
        {
            XPortDevice device = new XPortDevice();
            // In a new device byte 16 is zero, and 00 in the data-bit or stop-bit field matches no
            // member. Assert.Throws demands exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => device.DataBits);
            Assert.Throws<Exception>(() => device.StopBits);

            // Bits 4-5 set to 10 name no parity member.
            device.ConfigData[16] = 0x20;
            Assert.Throws<Exception>(() => device.Parity);
        }

        [Fact]
        public void CloneEqualsAndHashesAlikeButOwnsItsConfiguration()
        {
            XPortDevice original = new XPortDevice();
            original.NetworkIPAddress = IPAddress.Parse("127.0.0.2");
            original.MACAddress.MACByte6 = 2;
            original.ConfigData[16] = 0x4C;

            XPortDevice clone = (XPortDevice)original.Clone();
            Assert.Equal(original, clone);
            Assert.Equal(original.GetHashCode(), clone.GetHashCode());
            Assert.Single(new HashSet<XPortDevice> { original, clone });

            // Changing the clone's byte breaks equality but leaves the original alone, so
            // ConfigData takes part in Equals and the clone does not share the array.
            clone.ConfigData[16] = 0x5C;
            Assert.NotEqual(original, clone);
        }

        [Fact]
        public void AnotherNameOrMacByteMakesDevicesUnequal()
        {
            XPortDevice renamed = new XPortDevice { DeviceName = "Other" };
            XPortDevice byte5 = new XPortDevice();
            byte5.MACAddress.MACByte5 = 1;
            XPortDevice byte6 = new XPortDevice();
            byte6.MACAddress.MACByte6 = 1;

            // Two new devices are equal, and the device name and MAC bytes 5 and 6 each take part
            // in equality.
            Assert.Equal(new XPortDevice(), new XPortDevice());
            Assert.NotEqual(new XPortDevice(), renamed);
            Assert.NotEqual(new XPortDevice(), byte5);
            Assert.NotEqual(new XPortDevice(), byte6);
        }

        [Fact]
        public void BytesAreShownReadably()
        {
            MACAddress mac = new MACAddress();
            new byte[] { 0x00, 0x20, 0x4A, 0x12, 0x34, 0x56 }.CopyTo(mac.Bytes, 0);
            Assert.Equal("00:20:4A:12:34:56", mac.ToString());

            Assert.Equal("0A:FF", XPortUdpNetworkScanner.ByteArrayToString(new byte[] { 0x0A, 0xFF }));
            Assert.Equal("0A:FF", XPortTcpConfigurator.ByteArrayToString(new byte[] { 0x0A, 0xFF }));
            // Bits are listed most significant first.
            Assert.Equal("0:1:0:0:1:1:0:0", XPortDevice.CreateBitString(0x4C));

            ushort[] words = { 0x4142, 0x4300 };
            // True puts each word's high byte first (0x4142 gives 41 42), and false puts the low
            // byte first.
            Assert.Equal(new byte[] { 0x41, 0x42, 0x43, 0x00 }, XPortModbusReader.WordArrayToByteArray(words, true));
            Assert.Equal(new byte[] { 0x42, 0x41, 0x00, 0x43 }, XPortModbusReader.WordArrayToByteArray(words, false));
        }
    }
}
