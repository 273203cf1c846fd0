// Stand-in device: plays one serial-to-Ethernet device server on a loopback address, so that the
// library's own code can run where no device exists. It answers the discovery query on UDP 30718,
// the configuration read and write on TCP 30718 and Modbus/TCP reads of holding registers on 502.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace XPortStandIn
{
    public class StandInDevice : IDisposable
    {
        public const int Port = 30718;
        public const int ModbusPort = 502;

        private readonly Socket _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly TcpListener _config;
        private readonly TcpListener _modbus;

        public IPAddress Address { get; }
        public byte[] Mac { get; }
        /// <summary>The 120-byte configuration image.</summary>
        public byte[] Config { get; } = new byte[120];
        /// <summary>The holding registers; those never set read 0.</summary>
        public ushort[] Registers { get; } = new ushort[65536];

        public StandInDevice(IPAddress address)
        {
            Address = address;
            byte[] a = address.GetAddressBytes();
            Mac = new byte[] { 0x02, 0x00, 0x00, a[1], a[2], a[3] };

            // Its own IP address, 8 data bits, no parity, 1 stop bit, 9600 baud.
            Array.Copy(a, Config, 4);
            Config[16] = 0x4C;
            Config[17] = 0x02;

            // Serial number, day, month and year of manufacture, seven contact lines.
            SetRegisters(210, a[0], a[1], a[2], a[3]);
            SetRegisters(370, 1, 1, 2010);
            for (int i = 0; i < 7; i++)
            {
                SetText(400 + 13 * i, "Line " + (i + 1) + " of " + address);
            }

            _udp.Bind(new IPEndPoint(address, Port));
            _config = new TcpListener(address, Port);
            _config.Start();
            _modbus = new TcpListener(address, ModbusPort);
            _modbus.Start();

            _ = ServeDiscovery(_udp, new[] { this });
            _ = Accept(_config, ServeConfig);
            _ = Accept(_modbus, ServeModbus);
        }

        public void SetRegisters(int start, params ushort[] values)
        {
            Array.Copy(values, 0, Registers, start, values.Length);
        }

        /// <summary>Writes 13 registers: two ASCII characters a register, high byte first, NUL padded.</summary>
        public void SetText(int start, string text)
        {
            byte[] bytes = new byte[26];
            Encoding.ASCII.GetBytes(text, 0, text.Length, bytes, 0);
            for (int i = 0; i < 13; i++)
            {
                Registers[start + i] = (ushort)((bytes[2 * i] << 8) | bytes[2 * i + 1]);
            }
        }

        private void Log(string text)
        {
            Console.WriteLine(Address + ": " + text);
        }

        /// <summary>Answers each query 00 00 00 F6 received on the socket, once from each device given.</summary>
        internal static async Task ServeDiscovery(Socket socket, IEnumerable<StandInDevice> devices)
        {
            byte[] buffer = new byte[1024];
            try
            {
                while (true)
                {
                    SocketReceiveFromResult query = await socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0));
                    if (query.ReceivedBytes != 4 || buffer[3] != 0xF6)
                    {
                        continue;
                    }
                    foreach (StandInDevice device in devices)
                    {
                        byte[] reply = new byte[30];
                        reply[3] = 0xF7;
                        Array.Copy(device.Mac, 0, reply, 24, 6);
                        device.Log("discovery query from " + query.RemoteEndPoint);
                        await device._udp.SendToAsync(reply, query.RemoteEndPoint);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The socket was closed.
            }
        }

        private static async Task Accept(TcpListener listener, Func<NetworkStream, Task> serve)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            await serve(client.GetStream());
                        }
                        catch (IOException)
                        {
                            // The caller went away.
                        }
                    }
                });
            }
        }

        /// <summary>One request a connection: 00 00 00 F8 reads the image, 00 r 00 FD and 120 bytes write it.</summary>
        private async Task ServeConfig(NetworkStream stream)
        {
            byte[] request = new byte[4];
            await stream.ReadExactlyAsync(request);
            if (request[3] == 0xF8)
            {
                byte[] reply = new byte[124];
                reply[3] = 0xF9;
                Array.Copy(Config, 0, reply, 4, 120);
                Log("configuration read");
                await stream.WriteAsync(reply);
            }
            else if (request[3] == 0xFD)
            {
                byte[] image = new byte[120];
                await stream.ReadExactlyAsync(image);
                image.CopyTo(Config, 0);
                if (request[1] == 1)
                {
                    Log("configuration written");
                    await stream.WriteAsync(new byte[] { 0x00, 0x00, 0x00, 0xFB });
                }
                else
                {
                    // Rebooting: no reply, the connection closes.
                    Log("configuration written, rebooting");
                }
            }
        }

        /// <summary>Modbus/TCP: function 0x03 reads holding registers; any other gets exception code 1.</summary>
        private async Task ServeModbus(NetworkStream stream)
        {
            byte[] header = new byte[7];
            while (await stream.ReadAtLeastAsync(header, 7, false) == 7)
            {
                byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                await stream.ReadExactlyAsync(pdu);

                byte[] reply;
                if (pdu[0] == 0x03)
                {
                    int start = (pdu[1] << 8) | pdu[2];
                    int count = (pdu[3] << 8) | pdu[4];
                    reply = new byte[9 + 2 * count];
                    reply[7] = 0x03;
                    reply[8] = (byte)(2 * count);
                    for (int i = 0; i < count; i++)
                    {
                        reply[9 + 2 * i] = (byte)(Registers[start + i] >> 8);
                        reply[10 + 2 * i] = (byte)Registers[start + i];
                    }
                    Log("Modbus read of " + count + " registers from " + start);
                }
                else
                {
                    reply = new byte[] { 0, 0, 0, 0, 0, 0, 0, (byte)(pdu[0] | 0x80), 0x01 };
                    Log("Modbus function " + pdu[0] + " refused");
                }

                // Transaction id, protocol id and unit id as asked; the length counts unit id and PDU.
                Array.Copy(header, reply, 4);
                reply[4] = (byte)((reply.Length - 6) >> 8);
                reply[5] = (byte)(reply.Length - 6);
                reply[6] = header[6];
                await stream.WriteAsync(reply);
            }
        }

        public void Dispose()
        {
            _udp.Dispose();
            _config.Stop();
            _modbus.Stop();
        }
    }
}
