// Stand-in for NModbus4, which no registry serves here: a Modbus RTU master over a serial port
// with only the members that MianWindowViewModel calls (functions 3 and 6).
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Modbus.IO;
using Modbus.Serial;

namespace Modbus.Device
{
    public interface IModbusSerialMaster : IDisposable
    {
        ModbusTransport Transport { get; }

        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        private ModbusSerialMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public ModbusTransport Transport { get; }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(serialPort));
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            // Reply: function code, byte count, then the registers high byte first.
            byte[] reply = Transport.UnicastMessage(slaveAddress, new byte[] { 3, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            if (reply[1] != numberOfPoints * 2)
            {
                throw new IOException($"Expected {numberOfPoints * 2} data bytes, got {reply[1]}.");
            }
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                registers[i] = (ushort)(reply[2 + 2 * i] << 8 | reply[3 + 2 * i]);
            }
            return registers;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            byte[] request = { 6, (byte)(registerAddress >> 8), (byte)registerAddress, (byte)(value >> 8), (byte)value };
            // The slave echoes the request.
            if (!Transport.UnicastMessage(slaveAddress, request).SequenceEqual(request))
            {
                throw new IOException("The reply does not echo the written register.");
            }
        }

        // The serial port stays the caller's, who closes it.
        public void Dispose()
        {
        }
    }
}

namespace Modbus.IO
{
    /// <summary>
    /// Sends a request PDU to one slave and returns its reply PDU, retrying as set.
    /// </summary>
    public abstract class ModbusTransport
    {
        private const byte SlaveDeviceBusy = 6;

        public int Retries { get; set; } = 3;

        public int WaitToRetryMilliseconds { get; set; } = 250;

        /// <summary>
        /// When false, busy replies are retried without limit.
        /// </summary>
        public bool SlaveBusyUsesRetryCount { get; set; }

        /// <summary>
        /// One request and its reply PDU (function code first), without retries.
        /// </summary>
        protected abstract byte[] Exchange(byte slaveAddress, byte[] pdu);

        public byte[] UnicastMessage(byte slaveAddress, byte[] pdu)
        {
            int failures = 0;
            while (true)
            {
                byte[] reply;
                try
                {
                    reply = Exchange(slaveAddress, pdu);
                }
                catch (Exception e) when (e is IOException || e is TimeoutException)
                {
                    if (failures++ >= Retries)
                    {
                        throw;
                    }
                    System.Threading.Thread.Sleep(WaitToRetryMilliseconds);
                    continue;
                }
                if (reply[0] == pdu[0])
                {
                    return reply;
                }
                // An exception reply is the function code with its high bit set, then the
                // exception code.
                if (reply[0] != (pdu[0] | 0x80) || reply[1] != SlaveDeviceBusy)
                {
                    throw new InvalidOperationException($"Slave {slaveAddress} answered function {pdu[0]} with {reply[0]}, exception code {reply[1]}.");
                }
                if (SlaveBusyUsesRetryCount && failures++ >= Retries)
                {
                    throw new InvalidOperationException($"Slave {slaveAddress} stayed busy.");
                }
                System.Threading.Thread.Sleep(WaitToRetryMilliseconds);
            }
        }
    }
}

namespace Modbus.Serial
{
    /// <summary>
    /// RTU framing: slave address, PDU, then CRC-16 (polynomial 0xA001, low byte first).
    /// </summary>
    public class ModbusRtuTransport : ModbusTransport
    {
        private readonly SerialPort _serialPort;

        public ModbusRtuTransport(SerialPort serialPort)
        {
            _serialPort = serialPort;
        }

        protected override byte[] Exchange(byte slaveAddress, byte[] pdu)
        {
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = slaveAddress;
            pdu.CopyTo(frame, 1);
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            _serialPort.DiscardInBuffer();
            _serialPort.Write(frame, 0, frame.Length);

            // Address, function code and one more byte; the rest of the length follows from them:
            // an exception reply has its CRC left, function 3 its byte count of data and the CRC,
            // function 6 the rest of its 8-byte echo.
            byte[] head = new byte[3];
            Read(head, 0, 3);
            int rest = (head[1] & 0x80) != 0 ? 2 : head[1] == 3 ? head[2] + 2 : 5;
            byte[] reply = new byte[3 + rest];
            head.CopyTo(reply, 0);
            Read(reply, 3, rest);
            if (Crc16(reply, reply.Length - 2) != (reply[reply.Length - 2] | reply[reply.Length - 1] << 8))
            {
                throw new IOException("CRC error in the reply.");
            }
            if (reply[0] != slaveAddress)
            {
                throw new IOException($"Reply from slave {reply[0]}, not {slaveAddress}.");
            }
            return reply.Skip(1).Take(reply.Length - 3).ToArray();
        }

        // Read throws TimeoutException once the port's ReadTimeout passes.
        private void Read(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = _serialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }
    }
}
