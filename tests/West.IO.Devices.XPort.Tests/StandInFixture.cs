using System;
using West.IO.Devices.XPort;
using XPortStandIn;
using Xunit;

namespace West.IO.Devices.XPort.Tests
{
    /// <summary>
    /// Two stand-in devices on 127.0.0.2 and 127.0.0.3, shared by the tests that use the network,
    /// which run one at a time; the scan is pointed at the loopback broadcast address.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public StandIn StandIn { get; } = new StandIn("127.0.0.2", "127.0.0.3");

        public StandInFixture()
        {
            XPortUdpNetworkScanner.BroadcastAddress = StandIn.BroadcastAddress;
        }

        public void Dispose()
        {
            StandIn.Dispose();
        }
    }

    [CollectionDefinition("Network")]
    public class NetworkCollection : ICollectionFixture<StandInFixture>
    {
    }
}
