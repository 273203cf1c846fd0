// Replaces the Modbus/TCP client library that the NuGet registry here does not serve: only the two
// members that XPortModbusReader calls, speaking the protocol on the connected client's stream.
using System;
using System.IO;
using System.Net.Sockets;

namespace Modbus.Device
{
    /// <summary>
    /// Reads holding registers (function 0x03) over a connected TcpClient; the client's
    /// ReceiveTimeout applies to the reads.
    /// </summary>
    public class ModbusTcpMaster
    {
        private const byte UnitId = 1;
        private const byte ReadHoldingRegistersFunction = 0x03;

        private readonly TcpClient _client;
        private ushort _transactionId;

        private ModbusTcpMaster(TcpClient client)
        {
            _client = client;
        }

        public static ModbusTcpMaster CreateTcp(TcpClient tcpClient)
        {
            return new ModbusTcpMaster(tcpClient);
        }

        public ushort[] ReadHoldingRegisters(ushort startAddress, ushort numberOfPoints)
        {
            NetworkStream stream = _client.GetStream();
            _transactionId++;

            // MBAP header (transaction id, protocol id 0, length 6, unit id), then the PDU; big-endian.
            byte[] request =
            {
                (byte)(_transactionId >> 8), (byte)_transactionId, 0, 0, 0, 6, UnitId,
                ReadHoldingRegistersFunction,
                (byte)(startAddress >> 8), (byte)startAddress,
                (byte)(numberOfPoints >> 8), (byte)numberOfPoints
            };
            stream.Write(request, 0, request.Length);

            // The header's length counts the unit id and the PDU that follows it.
            byte[] header = new byte[7];
            stream.ReadExactly(header);
            byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
            stream.ReadExactly(pdu);

            if (((header[0] << 8) | header[1]) != _transactionId)
            {
                throw new IOException("Modbus reply carries another transaction id");
            }
            if (pdu[0] == (ReadHoldingRegistersFunction | 0x80))
            {
                throw new IOException("Modbus exception reply, code " + pdu[1]);
            }
            if (pdu[0] != ReadHoldingRegistersFunction)
            {
                throw new IOException("Modbus reply carries function code " + pdu[0]);
            }

            // pdu[1] is the byte count of the registers that follow.
            ushort[] registers = new ushort[pdu[1] / 2];
            for (int i = 0; i < registers.Length; i++)
            {
                registers[i] = (ushort)((pdu[2 + 2 * i] << 8) | pdu[3 + 2 * i]);
            }
            return registers;
        }
    }
}
