// Stand-in devices: starts one stand-in device on each loopback address given, and answers the
// discovery query sent to the loopback broadcast address from every one of them.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace XPortStandIn
{
    public class StandIn : IDisposable
    {
        public static readonly IPAddress BroadcastAddress = IPAddress.Parse("127.255.255.255");

        private readonly Socket _broadcast = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        public StandInDevice[] Devices { get; }

        public StandIn(params string[] addresses)
        {
            Devices = addresses.Select(a => new StandInDevice(IPAddress.Parse(a))).ToArray();
            _broadcast.Bind(new IPEndPoint(BroadcastAddress, StandInDevice.Port));
            _ = StandInDevice.ServeDiscovery(_broadcast, Devices);
        }

        public void Dispose()
        {
            _broadcast.Dispose();
            foreach (StandInDevice device in Devices)
            {
                device.Dispose();
            }
        }
    }
}
