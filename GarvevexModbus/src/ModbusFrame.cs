using System;
using System.Text;

namespace Garvevex.Modbus
{
    /// <summary>
    /// Modbus serial line framing, shared by SerialMaster and the device stand-in.
    ///
    /// An ADU here is the device ID (slave address) byte followed by the PDU (function code and
    /// data), as in the Modbus serial line specification:
    /// - RTU: ADU then CRC-16 (polynomial 0xA001 reflected, initial 0xFFFF), low byte first.
    /// - ASCII: ':' then the ADU and its LRC (two's complement of the byte sum) as upper-case hex
    ///   pairs, then CR LF.
    /// On a TCP/IP link there are no silent intervals between RTU frames, so a frame's end is
    /// found from its function code and byte count (RequestLength/ResponseLength below), on a
    /// serial port as well. Function codes used: 0x03 read holding registers, 0x10 write multiple
    /// registers, 0x14 read file record, 0x15 write file record; an exception answer is the
    /// function code + 0x80 and one exception code byte.
    /// </summary>
    public static class ModbusFrame
    {
        public const byte ReadHoldingRegisters = 0x03;
        public const byte WriteMultipleRegisters = 0x10;
        public const byte ReadFileRecord = 0x14;
        public const byte WriteFileRecord = 0x15;

        public static ushort Crc16(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc = (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        public static byte Lrc(byte[] data, int offset, int count)
        {
            byte sum = 0;
            for (int i = offset; i < offset + count; i++)
                sum += data[i];
            return (byte)(-sum);
        }

        /// <summary>
        /// The frame that carries adu in the given framing.
        /// </summary>
        public static byte[] Encode(EProtocols protocol, byte[] adu)
        {
            if (protocol == EProtocols.ASCII)
            {
                var sb = new StringBuilder(":");
                foreach (byte b in adu)
                    sb.Append(b.ToString("X2"));
                sb.Append(Lrc(adu, 0, adu.Length).ToString("X2"));
                sb.Append("\r\n");
                return Encoding.ASCII.GetBytes(sb.ToString());
            }

            var frame = new byte[adu.Length + 2];
            Array.Copy(adu, frame, adu.Length);
            ushort crc = Crc16(adu, 0, adu.Length);
            frame[adu.Length] = (byte)(crc & 0xFF);
            frame[adu.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// Reads one frame through readExact (which returns exactly the bytes asked for, or null
        /// when none come in time) and returns its ADU; null when nothing came. A frame failing its
        /// CRC/LRC or format throws ModbusException (code 0). request tells whether a request
        /// (slave side) or an answer (master side) is expected, which fixes the RTU lengths.
        /// </summary>
        public static byte[] Read(EProtocols protocol, bool request, Func<int, byte[]> readExact)
        {
            if (protocol == EProtocols.ASCII)
                return ReadAscii(readExact);

            byte[] head = readExact(2);
            if (head == null)
                return null;
            var frame = new byte[256 + 3];
            Array.Copy(head, frame, 2);
            int have = 2;
            int length;
            while ((length = request ? RequestLength(frame, have) : ResponseLength(frame, have)) < 0)
            {
                byte[] more = readExact(1);
                if (more == null)
                    throw new ModbusException(0, "Incomplete frame");
                frame[have++] = more[0];
            }
            if (length > frame.Length)
                throw new ModbusException(0, "Frame too long");
            if (length > have)
            {
                byte[] rest = readExact(length - have);
                if (rest == null)
                    throw new ModbusException(0, "Incomplete frame");
                Array.Copy(rest, 0, frame, have, rest.Length);
            }
            ushort crc = Crc16(frame, 0, length - 2);
            if (frame[length - 2] != (byte)(crc & 0xFF) || frame[length - 1] != (byte)(crc >> 8))
                throw new ModbusException(0, "CRC error in frame");
            var adu = new byte[length - 2];
            Array.Copy(frame, adu, adu.Length);
            return adu;
        }

        private static byte[] ReadAscii(Func<int, byte[]> readExact)
        {
            byte[] b;
            // skip anything before the start character
            do
            {
                b = readExact(1);
                if (b == null)
                    return null;
            } while (b[0] != ':');

            var text = new StringBuilder();
            while (true)
            {
                b = readExact(1);
                if (b == null)
                    throw new ModbusException(0, "Incomplete frame");
                if (b[0] == '\n')
                    break;
                if (text.Length > 2 * 260 + 2)
                    throw new ModbusException(0, "Frame too long");
                text.Append((char)b[0]);
            }
            string hex = text.ToString().TrimEnd('\r');
            if (hex.Length < 6 || hex.Length % 2 != 0)
                throw new ModbusException(0, "Malformed ASCII frame");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(2 * i, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out bytes[i]))
                    throw new ModbusException(0, "Malformed ASCII frame");
            }
            if (Lrc(bytes, 0, bytes.Length - 1) != bytes[bytes.Length - 1])
                throw new ModbusException(0, "LRC error in frame");
            var adu = new byte[bytes.Length - 1];
            Array.Copy(bytes, adu, adu.Length);
            return adu;
        }

        /// <summary>
        /// Full RTU length of a request whose first have bytes are in frame, or -1 when more header
        /// bytes are needed to tell.
        /// </summary>
        public static int RequestLength(byte[] frame, int have)
        {
            switch (frame[1])
            {
                case WriteMultipleRegisters:
                    return have < 7 ? -1 : 9 + frame[6];
                case ReadFileRecord:
                case WriteFileRecord:
                    return have < 3 ? -1 : 5 + frame[2];
                default:
                    // 0x03 and the other fixed-size requests: ID, function, 4 data bytes, CRC
                    return 8;
            }
        }

        /// <summary>
        /// Full RTU length of an answer whose first have bytes are in frame, or -1 when more header
        /// bytes are needed to tell.
        /// </summary>
        public static int ResponseLength(byte[] frame, int have)
        {
            if ((frame[1] & 0x80) != 0)
                return 5;
            switch (frame[1])
            {
                case ReadHoldingRegisters:
                case ReadFileRecord:
                case WriteFileRecord:
                    return have < 3 ? -1 : 5 + frame[2];
                default:
                    // 0x10 and the other fixed-size answers
                    return 8;
            }
        }

        /// <summary>
        /// Text for a Modbus exception code.
        /// </summary>
        public static string ExceptionText(int code)
        {
            switch (code)
            {
                case 1:
                    return "illegal function";
                case 2:
                    return "illegal data address";
                case 3:
                    return "illegal data value";
                case 4:
                    return "device failure";
                default:
                    return "exception " + code;
            }
        }
    }
}
