/*
 * Tests of XPortModbusReader against the fixture's second device on 127.0.0.3. A helper subscribes
 * to the static completion event, starts one or more reads and waits until every completion has
 * arrived and IsBusy is false. One test checks the decoded serial number, date and contact lines.
 * The other checks that a refused connect, a hang-up and a bad date each arrive as
 * TimeoutException, and that a call made while busy is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using West.IO.Devices.XPort;
using XPortStandIn;
using Xunit;

namespace West.IO.Devices.XPort.Tests
{
    [Collection("Network")]
    public class XPortModbusReaderTests
    {
        private readonly StandInDevice _standInDevice;

        public XPortModbusReaderTests(StandInFixture fixture)
        {
            // The configurator tests write this device's configuration image but not its
            // registers.
            _standInDevice = fixture.StandIn.Devices[1];
        }

        /// <summary>
        /// Starts a read, and each next one from the completion handler, waits for them to end and
        /// returns what the completion events carried.
        /// </summary>
        private static List<Exception> Read(XPortDevice device, Action whileBusy = null, int reads = 1)
        {
            List<Exception> completions = new List<Exception>();
            // Starting the next read from inside the handler shows that a read may begin from the
            // previous read's completion event.
            XPortModbusReader.ReadModbusParametersCompleteEventHandler handler = ex =>
            {
                lock (completions)
                {
                    completions.Add(ex);
                    if (completions.Count < reads)
                    {
                        XPortModbusReader.ReadModbusParametersAsync(device);
                    }
                }
            };
            XPortModbusReader.ReadModbusParametersCompleteEvent += handler;
            try
            {
                XPortModbusReader.ReadModbusParametersAsync(device);
                whileBusy?.Invoke();
                Assert.True(SpinWait.SpinUntil(() => completions.Count >= reads && !XPortModbusReader.IsBusy, 20000));
            }
            finally
            {
                // The event is static, so the handler is removed even when the wait fails. A
                // handler left behind would record or start reads in later tests.
                XPortModbusReader.ReadModbusParametersCompleteEvent -= handler;
            }
            return completions;
        }

        [Fact]
        public void ReadFillsSerialNumberDateAndEveryContactLine()
        {
            string[] lines = Enumerable.Range(1, 7).Select(i => "Contact line " + i).ToArray();
            // Registers 12, 34, 5, 6 come back as 00120034-005-006, and day 15, month 6, year 2009
            // come back as 15 June 2009.
            _standInDevice.SetRegisters(210, 12, 34, 5, 6);
            _standInDevice.SetRegisters(370, 15, 6, 2009);
            for (int i = 0; i < 7; i++)
            {
                _standInDevice.SetText(400 + 13 * i, lines[i]);
            }
            XPortDevice device = new XPortDevice { NetworkIPAddress = _standInDevice.Address };

            // Two reads in a row, each reporting null, meaning no error.
            Assert.Equal(new Exception[] { null, null }, Read(device, reads: 2));

            Assert.Equal("00120034-005-006", device.ModbusSerialNumber);
            Assert.Equal(new DateTime(2009, 6, 15), device.ModbusDOM);
            Assert.Equal(lines, device.ModbusContactAddress);
        }

        [Fact]
        public void FailuresArriveAsTimeoutWithTheCauseInsideAndASecondCallIsRefused()
        {
            XPortDevice nowhere = new XPortDevice { NetworkIPAddress = IPAddress.Parse("127.0.0.9") };
            Exception refused = Assert.Single(Read(nowhere));
            Assert.IsType<TimeoutException>(refused);
            Assert.IsType<SocketException>(refused.InnerException);

            // A device that accepts and says nothing keeps the read running until it hangs up.
            TcpListener silent = new TcpListener(IPAddress.Parse("127.0.0.12"), StandInDevice.ModbusPort);
            silent.Start();
            try
            {
                Exception hungUp = Assert.Single(Read(new XPortDevice { NetworkIPAddress = IPAddress.Parse("127.0.0.12") }, () =>
                {
                    // This runs before the connection is accepted, so the reader is still busy and
                    // refuses the second call. Accepting and closing the connection then ends the
                    // first read.
                    Assert.Throws<InvalidOperationException>(() => XPortModbusReader.ReadModbusParametersAsync(nowhere));
                    silent.AcceptTcpClient().Dispose();
                }));
                Assert.IsType<TimeoutException>(hungUp);
            }
            finally
            {
                silent.Stop();
            }

            // 31 February is no date, so decoding fails with ArgumentOutOfRangeException inside a
            // TimeoutException. This leaves the shared date registers changed, and the first test
            // sets them again before it reads.
            _standInDevice.SetRegisters(370, 31, 2, 2009);
            Exception badDate = Assert.Single(Read(new XPortDevice { NetworkIPAddress = _standInDevice.Address }));
            Assert.IsType<TimeoutException>(badDate);
            Assert.IsType<ArgumentOutOfRangeException>(badDate.InnerException);
        }
    }
}
