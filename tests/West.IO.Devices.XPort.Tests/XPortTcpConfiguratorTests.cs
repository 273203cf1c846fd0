/*
 * Tests of XPortTcpConfigurator on port 30718. Reads use the fixture's first device; writes use
 * the second, whose image each write changes for the tests that follow. A helper subscribes to the
 * static status event, starts an operation, polls IsBusy for up to 20 s and returns the statuses
 * in the order they were reported. The tests cover the status sequences of a read, a write, a
 * write with reboot, a silent device, a refused connect and a hanging connect, and check that a
 * call made while busy throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    public class XPortTcpConfiguratorTests
    {
        private readonly StandInDevice _readDevice;
        private readonly StandInDevice _writeDevice;

        public XPortTcpConfiguratorTests(StandInFixture fixture)
        {
            _readDevice = fixture.StandIn.Devices[0];
            _writeDevice = fixture.StandIn.Devices[1];
        }

        /// <summary>
        /// Starts the operation, polls IsBusy until it ends and returns the statuses it reported.
        /// </summary>
        private static List<TcpStatusChangedEventArgs> Run(Action<XPortDevice> operation, XPortDevice device, Action whileBusy = null)
        {
            List<TcpStatusChangedEventArgs> statuses = new List<TcpStatusChangedEventArgs>();
            // Statuses are added under a lock as they arrive during the operation.
            XPortTcpConfigurator.TcpStatusChangedEventHandler handler = e => { lock (statuses) statuses.Add(e); };
            XPortTcpConfigurator.TcpStatusChangedEvent += handler;
            try
            {
                operation(device);
                whileBusy?.Invoke();
                Assert.True(SpinWait.SpinUntil(() => !XPortTcpConfigurator.IsBusy, 20000));
            }
            finally
            {
                // The handler is removed in finally because the event is static; a leftover
                // handler would also gather the next test's statuses.
                XPortTcpConfigurator.TcpStatusChangedEvent -= handler;
            }
            return statuses;
        }

        private static XPortDevice Read(IPAddress address)
        {
            XPortDevice device = new XPortDevice { NetworkIPAddress = address };
            // Fails the test unless the last status is ReceiveComplete, so callers always get a
            // device holding a freshly read image.
            Assert.Equal(TcpStatus.ReceiveComplete, Run(XPortTcpConfigurator.ConnectAndReadAsync, device).Last().TcpStatus);
            return device;
        }

        [Fact]
        public void ReadReportsEachStepAndGivesTheDevicesImage()
        {
            XPortDevice device = new XPortDevice { NetworkIPAddress = _readDevice.Address };

            List<TcpStatusChangedEventArgs> statuses = Run(XPortTcpConfigurator.ConnectAndReadAsync, device);

            Assert.Equal(new[] { TcpStatus.BeginningConnect, TcpStatus.ConnectComplete, TcpStatus.BeginningReceive, TcpStatus.ReceiveComplete },
                statuses.Select(s => s.TcpStatus));
            // All 120 bytes are copied. StandInDevice fills its image with its own address, 9600
            // baud, eight data bits, no parity and one stop bit.
            Assert.Equal(_readDevice.Config, device.ConfigData);
            Assert.Equal(_readDevice.Address, device.ConfigIPAddress);
            Assert.Equal(BaudRate.BR_9600, device.BaudRate);
            Assert.Equal(DataBits.Eight, device.DataBits);
            Assert.Equal(Parity.None, device.Parity);
            Assert.Equal(StopBits.One, device.StopBits);
        }

        [Fact]
        public void WriteIsAcknowledgedAndReadBack()
        {
            // Starts from the image just read, so only the fields set below change.
            XPortDevice device = Read(_writeDevice.Address);
            device.BaudRate = BaudRate.BR_115200;
            device.Parity = Parity.Even;
            device.StopBits = StopBits.Two;
            device.DataBits = DataBits.Seven;
            device.ConfigIPAddress = IPAddress.Parse("10.0.0.20");

            // Without reboot the device acknowledges the write, and the configurator reports the
            // same four statuses as for a read.
            List<TcpStatusChangedEventArgs> statuses = Run(XPortTcpConfigurator.ConnectAndWriteAsync, device);

            Assert.Equal(new[] { TcpStatus.BeginningConnect, TcpStatus.ConnectComplete, TcpStatus.BeginningReceive, TcpStatus.ReceiveComplete },
                statuses.Select(s => s.TcpStatus));
            // A fresh read shows the device kept every changed field.
            XPortDevice readBack = Read(_writeDevice.Address);
            Assert.Equal(BaudRate.BR_115200, readBack.BaudRate);
            Assert.Equal(Parity.Even, readBack.Parity);
            Assert.Equal(StopBits.Two, readBack.StopBits);
            Assert.Equal(DataBits.Seven, readBack.DataBits);
            Assert.Equal(IPAddress.Parse("10.0.0.20"), readBack.ConfigIPAddress);
        }

        [Fact]
        public void WriteWithRebootWaitsForTheRebootThenCompletes()
        {
            XPortDevice device = Read(_writeDevice.Address);
            device.BaudRate = BaudRate.BR_57600;

            List<TcpStatusChangedEventArgs> statuses;
            // IsRebootEnabled is static, so it is set back in finally to keep it from reaching
            // other tests.
            XPortTcpConfigurator.IsRebootEnabled = true;
            try
            {
                statuses = Run(XPortTcpConfigurator.ConnectAndWriteAsync, device);
            }
            finally
            {
                XPortTcpConfigurator.IsRebootEnabled = false;
            }

            // With reboot the device closes the connection without a reply. The configurator
            // reports WaitingForReboot instead of BeginningReceive and still ends with
            // ReceiveComplete.
            Assert.Equal(new[] { TcpStatus.BeginningConnect, TcpStatus.ConnectComplete, TcpStatus.WaitingForReboot, TcpStatus.ReceiveComplete },
                statuses.Select(s => s.TcpStatus));
            // The device now holds exactly the image that was sent.
            Assert.Equal(device.ConfigData, _writeDevice.Config);
        }

        [Fact]
        public void SilentDeviceTimesOutAndASecondCallIsRefused()
        {
            // The listener is started but never accepted, so the connect completes from the
            // backlog while no reply ever comes.
            TcpListener silent = new TcpListener(IPAddress.Parse("127.0.0.10"), StandInDevice.Port);
            silent.Start();
            try
            {
                // The second call, with an empty device, runs while the first still waits for a
                // reply and must throw InvalidOperationException; the first then ends with
                // ReceiveTimeout.
                List<TcpStatusChangedEventArgs> statuses = Run(XPortTcpConfigurator.ConnectAndReadAsync, new XPortDevice { NetworkIPAddress = IPAddress.Parse("127.0.0.10") },
                    () => Assert.Throws<InvalidOperationException>(() => XPortTcpConfigurator.ConnectAndReadAsync(new XPortDevice())));

                Assert.Equal(new[] { TcpStatus.BeginningConnect, TcpStatus.ConnectComplete, TcpStatus.BeginningReceive, TcpStatus.ReceiveTimeout },
                    statuses.Select(s => s.TcpStatus));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void RefusedConnectIsReportedAndTheNextHangingConnectGetsItsWholeTimeout()
        {
            List<TcpStatusChangedEventArgs> refused = Run(XPortTcpConfigurator.ConnectAndReadAsync, new XPortDevice { NetworkIPAddress = IPAddress.Parse("127.0.0.9") });
            Assert.Equal(new[] { TcpStatus.BeginningConnect, TcpStatus.ConnectException }, refused.Select(s => s.TcpStatus));
            Assert.IsType<SocketException>(refused.Last().Error);

            // A listener whose backlog is full drops further connects, which then hang. Filling it
            // takes at least 200 ms, so a timer the refused connect left running fires early below.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse("127.0.0.11"), StandInDevice.Port);
            List<Socket> sockets = new List<Socket> { new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) };
            sockets[0].Bind(endPoint);
            sockets[0].Listen(0);
            try
            {
                Socket filler;
                do
                {
                    // Each connect that completes within 200 ms takes a backlog slot. The loop
                    // stops at the first one that hangs, which stays in the list so it gets
                    // disposed.
                    filler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sockets.Add(filler);
                }
                while (filler.BeginConnect(endPoint, null, null).AsyncWaitHandle.WaitOne(200));

                // Times only the hanging connect. It must last at least ConnectTimeout less 50 ms,
                // which a timer left running by the refused connect would cut short, and must end
                // within 5 s.
                Stopwatch stopwatch = Stopwatch.StartNew();
                List<TcpStatusChangedEventArgs> statuses = Run(XPortTcpConfigurator.ConnectAndReadAsync, new XPortDevice { NetworkIPAddress = endPoint.Address });

                Assert.Equal(new[] { TcpStatus.BeginningConnect, TcpStatus.ConnectTimeout }, statuses.Select(s => s.TcpStatus));
                Assert.InRange(stopwatch.ElapsedMilliseconds, XPortTcpConfigurator.ConnectTimeout - 50, 5000);
            }
            finally
            {
                // Disposes the listener and every filler, including the one still hanging.
                sockets.ForEach(s => s.Dispose());
            }
        }
    }
}
