/*
 * Exercises the static UDP device scanner against the devices that the StandInFixture provides,
 * checking the blocking scan, the event-driven asynchronous scan and cancellation. Scanner
 * settings and events are static, so each test puts back in a finally block whatever it changes,
 * keeping later tests unaffected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using West.IO.Devices.XPort;
using XPortStandIn;
using Xunit;

namespace West.IO.Devices.XPort.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, which keeps these tests from sharing
    /// the static scanner at the same time.
    /// </summary>
    [Collection("Network")]
    public class XPortUdpNetworkScannerTests
    {
        private readonly StandIn _standIn;

        public XPortUdpNetworkScannerTests(StandInFixture fixture)
        {
            _standIn = fixture.StandIn;
        }

        [Fact]
        public void NetworkScanFindsEveryDeviceAndLeavesEarlierListsAlone()
        {
            // This list is taken before the broadcast address is moved, so the checks below, run
            // after a second empty scan, show that a later scan does not alter a list already
            // returned.
            List<XPortDevice> found = XPortUdpNetworkScanner.NetworkScan();

            // A later scan where nothing answers.
            XPortUdpNetworkScanner.BroadcastAddress = IPAddress.Parse("127.0.0.9");
            try
            {
                Assert.Empty(XPortUdpNetworkScanner.NetworkScan());
            }
            finally
            {
                // Putting the fixture's broadcast address back lets later tests find the devices
                // again.
                XPortUdpNetworkScanner.BroadcastAddress = StandIn.BroadcastAddress;
            }

            Assert.Equal(_standIn.Devices.Length, found.Count);
            foreach (StandInDevice device in _standIn.Devices)
            {
                // Single fails on a missing or repeated address; together with the count check
                // this allows no extra devices.
                XPortDevice match = Assert.Single(found, d => d.NetworkIPAddress.Equals(device.Address));
                Assert.Equal(device.Mac, match.MACAddress.Bytes);
            }
        }

        [Fact]
        public void NetworkScanAsyncReportsEachDeviceThenCompletesAndRefusesASecondScan()
        {
            List<IPAddress> detected = new List<IPAddress>();
            List<Exception> completions = new List<Exception>();
            XPortUdpNetworkScanner.DeviceDetectedEventHandler onDetected = d => { lock (detected) detected.Add(d.NetworkIPAddress); };
            XPortUdpNetworkScanner.ScanCompleteEventHandler onComplete = ex => { lock (completions) completions.Add(ex); };
            XPortUdpNetworkScanner.DeviceDetectedEvent += onDetected;
            XPortUdpNetworkScanner.ScanCompleteEvent += onComplete;
            try
            {
                XPortUdpNetworkScanner.NetworkScanAsync();
                // The first scan is still busy at this point, so a second start must be refused
                // rather than queued.
                Assert.Throws<InvalidOperationException>(() => XPortUdpNetworkScanner.NetworkScanAsync());
                Assert.True(SpinWait.SpinUntil(() => !XPortUdpNetworkScanner.IsBusy, 10000));
            }
            finally
            {
                XPortUdpNetworkScanner.DeviceDetectedEvent -= onDetected;
                XPortUdpNetworkScanner.ScanCompleteEvent -= onComplete;
            }

            // Events can arrive in any order, so both address lists are sorted by text before
            // being compared.
            Assert.Equal(_standIn.Devices.Select(d => d.Address).OrderBy(a => a.ToString()), detected.OrderBy(a => a.ToString()));
            // A single completion carrying a null exception marks a scan that ended without error.
            Assert.Null(Assert.Single(completions));
        }

        [Fact]
        public void CancelScanEndsALongScanAtOnce()
        {
            List<Exception> completions = new List<Exception>();
            XPortUdpNetworkScanner.ScanCompleteEventHandler onComplete = ex => { lock (completions) completions.Add(ex); };
            XPortUdpNetworkScanner.ScanCompleteEvent += onComplete;
            // With a 30-second timeout, only cancellation can end the scan within the 5-second
            // bound checked below.
            XPortUdpNetworkScanner.ScanTimeout = 30000;
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                XPortUdpNetworkScanner.NetworkScanAsync();
                // The pause gives the scan time to begin before it is cancelled.
                Thread.Sleep(200);
                XPortUdpNetworkScanner.CancelScan();
                Assert.True(SpinWait.SpinUntil(() => !XPortUdpNetworkScanner.IsBusy, 5000));
            }
            finally
            {
                // Resetting to 1000 ms keeps later scans from waiting 30 seconds.
                XPortUdpNetworkScanner.ScanTimeout = 1000;
                XPortUdpNetworkScanner.ScanCompleteEvent -= onComplete;
            }

            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5));
            // Cancelling still raises exactly one completion, and it carries no exception.
            Assert.Null(Assert.Single(completions));
        }
    }
}
