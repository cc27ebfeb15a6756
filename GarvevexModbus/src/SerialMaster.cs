using System;
using System.Diagnostics;
using System.Threading;
using Garvevex.SerialComm;

namespace Garvevex.Modbus
{
    /// <summary>
    /// Modbus master on any SerialComm port (direct, modem or TCP/IP): sends one request to the
    /// device DeviceID in RTU or ASCII framing (see ModbusFrame) and waits TimeoutMS for its
    /// answer. A device with another ID does not answer, as on a real bus, so a wrong DeviceID
    /// ends in a timeout naming the ID. RTSPreTxDelayMS and RTSPostTxDelayMS are waited before
    /// and after each transmit (for RS-485 converters switching on RTS); WaitForCTS and
    /// WaitForDSR are kept with the setup only: SerialComm's port has no modem-line inputs to wait
    /// on.
    /// </summary>
    [Serializable]
    public class SerialMaster
    {
        [NonSerialized]
        private SerialPort port;
        [NonSerialized]
        private uint[] savedTimeouts;

        public SerialMaster()
        {
            DeviceID = 1;
            Protocol = EProtocols.RTU;
            TimeoutMS = 2000;
        }

        public SerialPort Port
        {
            get { return port; }
            set { port = value; }
        }

        public int DeviceID { get; set; }
        public EProtocols Protocol { get; set; }
        public int TimeoutMS { get; set; }
        public int RTSPreTxDelayMS { get; set; }
        public int RTSPostTxDelayMS { get; set; }
        public bool WaitForCTS { get; set; }
        public bool WaitForDSR { get; set; }

        /// <summary>
        /// Opens the port (throws on failure) with short read timeouts, so reads return often and
        /// TimeoutMS is kept here; Close puts the port's own timeouts back.
        /// </summary>
        public void Open()
        {
            if (port == null)
                throw new InvalidOperationException("No port set");
            port.Open();
            DetailedPortSettings s = port.DetailedSettings;
            savedTimeouts = new uint[] { s.ReadIntervalTimeout, s.ReadTotalTimeoutConstant, s.ReadTotalTimeoutMultiplier, s.WriteTotalTimeoutConstant, s.WriteTotalTimeoutMultiplier };
            port.SetCommTimeouts(20, 100, 0, 5000, 0);
        }

        public void Close()
        {
            if (port == null)
                return;
            if (savedTimeouts != null)
            {
                port.SetCommTimeouts(savedTimeouts[0], savedTimeouts[1], savedTimeouts[2], savedTimeouts[3], savedTimeouts[4]);
                savedTimeouts = null;
            }
            port.Close();
        }

        /// <summary>
        /// Sends pdu (function code and data) to DeviceID and returns the answer's PDU. Throws
        /// TimeoutException when no answer comes, ModbusException for an exception answer or a
        /// damaged frame.
        /// </summary>
        internal byte[] Transact(byte[] pdu)
        {
            var adu = new byte[pdu.Length + 1];
            adu[0] = (byte)DeviceID;
            Array.Copy(pdu, 0, adu, 1, pdu.Length);

            port.FlushInput();
            if (RTSPreTxDelayMS > 0)
                Thread.Sleep(RTSPreTxDelayMS);
            port.Write(ModbusFrame.Encode(Protocol, adu));
            if (RTSPostTxDelayMS > 0)
                Thread.Sleep(RTSPostTxDelayMS);

            var clock = Stopwatch.StartNew();
            byte[] answer = ModbusFrame.Read(Protocol, false, n => ReadExact(n, clock));
            if (answer == null)
                throw new TimeoutException(string.Format("No answer from device ID {0} within {1} ms", DeviceID, TimeoutMS));
            if (answer.Length < 2 || answer[0] != adu[0] || (answer[1] & 0x7F) != pdu[0])
                throw new ModbusException(0, "Unexpected answer from device ID " + answer[0]);
            if ((answer[1] & 0x80) != 0)
                throw new ModbusException(answer[2], string.Format("Device ID {0} answered: {1}", DeviceID, ModbusFrame.ExceptionText(answer[2])));

            var result = new byte[answer.Length - 1];
            Array.Copy(answer, 1, result, 0, result.Length);
            return result;
        }

        private byte[] ReadExact(int count, Stopwatch clock)
        {
            var result = new byte[count];
            int have = 0;
            while (have < count)
            {
                var buf = new byte[count - have];
                int n = port.Read(buf);
                if (n > 0)
                {
                    Array.Copy(buf, 0, result, have, n);
                    have += n;
                }
                else if (clock.ElapsedMilliseconds > TimeoutMS)
                    return null;
                else
                    Thread.Sleep(10);
            }
            return result;
        }

        internal ushort[] ReadRegisters(int start, int count)
        {
            byte[] answer = Transact(new byte[] { ModbusFrame.ReadHoldingRegisters, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count });
            if (answer.Length != 2 + 2 * count || answer[1] != 2 * count)
                throw new ModbusException(0, "Wrong register count in answer");
            var values = new ushort[count];
            for (int i = 0; i < count; i++)
                values[i] = (ushort)((answer[2 + 2 * i] << 8) | answer[3 + 2 * i]);
            return values;
        }

        internal void WriteRegisters(int start, ushort[] values)
        {
            var pdu = new byte[6 + 2 * values.Length];
            pdu[0] = ModbusFrame.WriteMultipleRegisters;
            pdu[1] = (byte)(start >> 8);
            pdu[2] = (byte)start;
            pdu[3] = (byte)(values.Length >> 8);
            pdu[4] = (byte)values.Length;
            pdu[5] = (byte)(2 * values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                pdu[6 + 2 * i] = (byte)(values[i] >> 8);
                pdu[7 + 2 * i] = (byte)values[i];
            }
            Transact(pdu);
        }
    }
}
