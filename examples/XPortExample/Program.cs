// Example: finds the devices, prints each one's configuration and Modbus parameters, and writes a
// new baud rate when one is named.
// Usage: XPortExample [broadcast address, default 127.255.255.255] [baud rate, e.g. BR_115200]
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using West.IO.Devices.XPort;

// With no argument the scan goes to the loopback broadcast address. IPAddress.Parse throws
// FormatException on text that is not an address, which ends the program.
XPortUdpNetworkScanner.BroadcastAddress = IPAddress.Parse(args.Length > 0 ? args[0] : "127.255.255.255");

BaudRate? newBaudRate = null;
if (args.Length > 1)
{
    // Enum.TryParse also accepts any number, even one that matches no member, and IsDefined
    // rejects those. Names are matched case-sensitively.
    if (Enum.TryParse(args[1], out BaudRate baudRate) && Enum.IsDefined(baudRate))
    {
        newBaudRate = baudRate;
    }
    else
    {
        Console.WriteLine("Unknown baud rate " + args[1] + "; nothing is written.");
    }
}

// Every later check compares this with ReceiveComplete, so the starting value counts as a failed
// read until a read actually completes.
TcpStatus lastStatus = TcpStatus.BeginningConnect;
XPortTcpConfigurator.TcpStatusChangedEvent += e =>
{
    lastStatus = e.TcpStatus;
    Console.WriteLine("  " + e.TcpStatus + (e.Error == null ? "" : ": " + e.Error.Message));
};
Exception modbusError = null;
ManualResetEventSlim modbusDone = new ManualResetEventSlim();
XPortModbusReader.ReadModbusParametersCompleteEvent += ex =>
{
    modbusError = ex;
    modbusDone.Set();
};

List<XPortDevice> devices = XPortUdpNetworkScanner.NetworkScan();
if (devices.Count == 0)
{
    Console.WriteLine("No device found by a scan of " + XPortUdpNetworkScanner.BroadcastAddress);
}
foreach (XPortDevice device in devices)
{
    Console.WriteLine("Found " + device.NetworkIPAddress + ", MAC " + device.MACAddress);
}

foreach (XPortDevice device in devices)
{
    Console.WriteLine(device.NetworkIPAddress + ": reading the configuration");
    XPortTcpConfigurator.ConnectAndReadAsync(device);
    // ConnectAndReadAsync only starts the work. Polling IsBusy holds the loop until the last
    // status has been reported into lastStatus.
    WaitWhile(() => XPortTcpConfigurator.IsBusy);
    if (lastStatus == TcpStatus.ReceiveComplete)
    {
        Console.WriteLine("  config IP " + device.ConfigIPAddress + ", baud rate " + device.BaudRate
            + ", data bits " + device.DataBits + ", parity " + device.Parity + ", stop bits " + device.StopBits
            + ", byte 16 " + XPortDevice.CreateBitString(device.ConfigData[16]));
    }

    Console.WriteLine(device.NetworkIPAddress + ": reading the Modbus parameters");
    // Without this reset, the event set for the previous device would let Wait return before this
    // device's read completes.
    modbusDone.Reset();
    XPortModbusReader.ReadModbusParametersAsync(device);
    // Waits with no time limit. The handler above sets the event on success (null) and on failure
    // alike.
    modbusDone.Wait();
    if (modbusError != null)
    {
        // A failed read's own message does not give the cause; the cause, if any, is in
        // InnerException.
        Console.WriteLine("  " + modbusError.Message + ": " + modbusError.InnerException?.Message);
    }
    else
    {
        Console.WriteLine("  serial number " + device.ModbusSerialNumber + ", made " + device.ModbusDOM.ToString("yyyy-MM-dd"));
        foreach (string line in device.ModbusContactAddress)
        {
            Console.WriteLine("  contact: " + line);
        }
    }

    // Writes only after this device's configuration was read, so the image sent keeps the device's
    // other settings and changes just the baud rate.
    if (newBaudRate != null && lastStatus == TcpStatus.ReceiveComplete)
    {
        Console.WriteLine(device.NetworkIPAddress + ": writing baud rate " + newBaudRate);
        device.BaudRate = newBaudRate.Value;
        XPortTcpConfigurator.ConnectAndWriteAsync(device);
        WaitWhile(() => XPortTcpConfigurator.IsBusy);

        Console.WriteLine(device.NetworkIPAddress + ": reading it back");
        XPortTcpConfigurator.ConnectAndReadAsync(device);
        WaitWhile(() => XPortTcpConfigurator.IsBusy);
        if (lastStatus == TcpStatus.ReceiveComplete)
        {
            Console.WriteLine("  baud rate now " + device.BaudRate);
        }
    }
}

// Polls every 10 ms with no time limit, and returns at once if the operation has already ended.
static void WaitWhile(Func<bool> busy)
{
    while (busy())
    {
        Thread.Sleep(10);
    }
}
