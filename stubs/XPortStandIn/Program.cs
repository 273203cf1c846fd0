// Stand-in device program: runs a stand-in device on each loopback address on the command line
// (127.0.0.2 and 127.0.0.3 when none is given) until it is stopped.
using System;
using System.Threading;
using XPortStandIn;

using StandIn standIn = new StandIn(args.Length > 0 ? args : new[] { "127.0.0.2", "127.0.0.3" });
foreach (StandInDevice device in standIn.Devices)
{
    Console.WriteLine(device.Address + ": stand-in device, MAC " + BitConverter.ToString(device.Mac).Replace('-', ':')
        + ", discovery on " + StandIn.BroadcastAddress + ", configuration on port " + StandInDevice.Port
        + ", Modbus/TCP on port " + StandInDevice.ModbusPort);
}
Console.WriteLine("Serving until stopped (Ctrl+C).");
Thread.Sleep(Timeout.Infinite);
