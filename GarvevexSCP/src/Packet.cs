// SCP wire design (the one definition; the libraries and the device stand-in both use it).
//
// Frame (request and reply alike), all multi-byte numbers most significant byte first:
//   0xA5                sync byte
//   opcode    2 bytes   EOpcodes value; a reply carries the request's opcode with 0x8000 set
//   length    2 bytes   payload length, 0..65535
//   payload   length bytes
//   crc       2 bytes   CRC16.CRCByte (CRC-16/CCITT, initial 0) over opcode, length and payload
// A device answers every request with one reply frame. SCPPort.Send accepts a reply only when the
// sync byte, the reply opcode and the CRC all match; anything else (or silence until the port's
// read timeout) is "no valid reply".
//
// Payload fields are appended in order by the Add methods; the Get methods take a byte offset
// into the payload and return false/0/"" when the field lies past its end:
//   bool      1 byte, 0 = false, 1 = true
//   INT8      1 byte, signed
//   INT32     4 bytes signed; UINT32 4 bytes unsigned (baud rates are sent as bit rates, 9600 ...)
//   time      7 bytes: year (2 bytes), month, day, hour, minute, second; the device's local
//             clock. Seven zero bytes mean "no time": the start or the end of the log.
//   string    ASCII bytes ending with one 0 byte
//   data      raw bytes, the rest of the payload
//
// Opcodes and payloads (request -> reply):
//   LogIn 0x0001                     string password -> INT8 access level, or empty if refused.
//                                    A device with a password refuses log transfer until a login
//                                    on the same connection succeeded.
//   Restart 0x0002                   empty -> empty when restarted (back in service), else a
//                                    string telling why not
//   ServiceModeSet 0x0003            empty (no mode given: only asks) -> bool, true when the device
//                                    is in service (running its schedule and logging)
//   MonitorModeSet 0x0004            empty -> bool true; the device halts its schedule so that a
//                                    setup may be written (Restart puts it back in service)
//   SatlinkTimeSet 0x0010            time -> bool, true when the clock was set
//   SatlinkSetupGet 0x0011           empty -> data: the whole setup file
//   SatlinkSetupPut 0x0012           data: the whole setup file -> bool, true when stored
//   SatlinkLogTransferModeSet 0x0013 UINT32 baud asked for -> INT32 baud the transfer will use
//   SatlinkLogTransferStart 0x0014   time start, time end, bool since-last; or an empty payload,
//                                    which asks for the whole log -> bool, true when the transfer
//                                    follows. Since-last sends the entries logged after the last
//                                    entry a previous transfer sent. A zero time is an open end.
//                                    After a true reply the device sends the log by YModem (see
//                                    Garvevex.SerialComm.YModem) as a file of 16-byte entries:
//                                    UINT32 seconds since 1/1/1970 of the device's clock, 4-byte
//                                    IEEE float value, 7-byte ASCII label padded with 0 bytes,
//                                    quality byte (0 undefined, 1 good, 2 bad).
//   SDR_BEGIN_LOG_DOWNLOAD 0x0020    time start, time end, bool since-last, INT32 local baud,
//                                    bool real download -> INT32 baud of the YModem transfer
//                                    that follows
//   SDR_SETUP_WRITE_LENGTH 0x0021    data: the whole setup file -> bool, true when stored
//   SDR_SETUP_READ 0x0022            empty -> data: the whole setup file
//   SDR_TIME_SET 0x0023              time -> bool, true when the clock was set

using System;
using System.Collections.Generic;
using System.Text;
using Garvevex.SerialComm;

namespace Garvevex.SCP
{
    /// <summary>
    /// SCP operation codes (values: see the design at the top of this file).
    /// </summary>
    public enum EOpcodes : ushort
    {
        None = 0x0000,
        LogIn = 0x0001,
        Restart = 0x0002,
        ServiceModeSet = 0x0003,
        MonitorModeSet = 0x0004,
        SatlinkTimeSet = 0x0010,
        SatlinkSetupGet = 0x0011,
        SatlinkSetupPut = 0x0012,
        SatlinkLogTransferModeSet = 0x0013,
        SatlinkLogTransferStart = 0x0014,
        SDR_BEGIN_LOG_DOWNLOAD = 0x0020,
        SDR_SETUP_WRITE_LENGTH = 0x0021,
        SDR_SETUP_READ = 0x0022,
        SDR_TIME_SET = 0x0023
    }

    /// <summary>
    /// One SCP request or reply: an opcode and its payload.
    /// </summary>
    public class Packet
    {
        public const byte Sync = 0xA5;
        public const ushort ReplyFlag = 0x8000;
        private const int HeaderLength = 5;

        private readonly List<byte> data = new List<byte>();

        public Packet()
        {
            Opcode = EOpcodes.None;
        }

        public Packet(EOpcodes op)
        {
            Opcode = op;
        }

        public EOpcodes Opcode { get; set; }

        /// <summary>
        /// True for a reply frame (opcode received with the reply flag).
        /// </summary>
        public bool IsReply { get; set; }

        public void Clear()
        {
            data.Clear();
        }

        public void AddData(byte[] bytes)
        {
            data.AddRange(bytes);
        }

        public void AddBool(bool b)
        {
            data.Add(b ? (byte)1 : (byte)0);
        }

        public void AddINT8(sbyte i)
        {
            data.Add((byte)i);
        }

        public void AddINT32(int i)
        {
            AddUINT32((uint)i);
        }

        public void AddUINT32(uint i)
        {
            data.Add((byte)(i >> 24));
            data.Add((byte)(i >> 16));
            data.Add((byte)(i >> 8));
            data.Add((byte)i);
        }

        public void AddTime(DateTime t)
        {
            data.Add((byte)(t.Year >> 8));
            data.Add((byte)t.Year);
            data.Add((byte)t.Month);
            data.Add((byte)t.Day);
            data.Add((byte)t.Hour);
            data.Add((byte)t.Minute);
            data.Add((byte)t.Second);
        }

        public void AddString(string s)
        {
            data.AddRange(Encoding.ASCII.GetBytes(s ?? ""));
            data.Add(0);
        }

        /// <summary>
        /// The payload.
        /// </summary>
        public byte[] GetData()
        {
            return data.ToArray();
        }

        public bool GetBool(int offset)
        {
            return offset < data.Count && data[offset] != 0;
        }

        public sbyte GetINT8(int offset)
        {
            return offset < data.Count ? (sbyte)data[offset] : (sbyte)0;
        }

        public int GetINT32(int offset)
        {
            return (int)GetUINT32(offset);
        }

        public uint GetUINT32(int offset)
        {
            if (offset + 4 > data.Count)
                return 0;
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        /// <summary>
        /// The time at offset; false for seven zero bytes ("no time") or a field past the end.
        /// </summary>
        public bool GetTime(int offset, out DateTime t)
        {
            t = DateTime.MinValue;
            if (offset + 7 > data.Count)
                return false;
            int year = data[offset] << 8 | data[offset + 1];
            if (year == 0)
                return false;
            t = new DateTime(year, data[offset + 2], data[offset + 3], data[offset + 4], data[offset + 5], data[offset + 6]);
            return true;
        }

        public string GetString(int offset)
        {
            int end = offset;
            while (end < data.Count && data[end] != 0)
                end++;
            if (offset >= end)
                return "";
            return Encoding.ASCII.GetString(data.GetRange(offset, end - offset).ToArray());
        }

        /// <summary>
        /// This packet as a frame; a reply when IsReply is set.
        /// </summary>
        public byte[] ToFrame()
        {
            ushort op = (ushort)Opcode;
            if (IsReply)
                op |= ReplyFlag;
            var frame = new List<byte>(data.Count + 7);
            frame.Add(Sync);
            frame.Add((byte)(op >> 8));
            frame.Add((byte)op);
            frame.Add((byte)(data.Count >> 8));
            frame.Add((byte)data.Count);
            frame.AddRange(data);
            ushort crc = Crc(frame, 1, frame.Count - 1);
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)crc);
            return frame.ToArray();
        }

        /// <summary>
        /// Reads one frame from port into this packet (opcode, reply flag and payload). False when
        /// the port timed out first, or the frame is not a valid SCP frame.
        /// </summary>
        public bool ReadFrame(SerialPort port)
        {
            data.Clear();
            byte[] header = ReadBytes(port, HeaderLength);
            if (header == null || header[0] != Sync)
                return false;
            int length = header[3] << 8 | header[4];
            byte[] rest = ReadBytes(port, length + 2);
            if (rest == null)
                return false;
            var body = new List<byte>(header);
            body.AddRange(rest);
            ushort crc = Crc(body, 1, HeaderLength - 1 + length);
            if (crc != (rest[length] << 8 | rest[length + 1]))
                return false;
            ushort op = (ushort)(header[1] << 8 | header[2]);
            IsReply = (op & ReplyFlag) != 0;
            Opcode = (EOpcodes)(op & ~ReplyFlag);
            for (int i = 0; i < length; i++)
                data.Add(rest[i]);
            return true;
        }

        // Reads count bytes, or null when a read returns nothing (the port's timeout).
        private static byte[] ReadBytes(SerialPort port, int count)
        {
            byte[] result = new byte[count];
            int got = 0;
            while (got < count)
            {
                byte[] chunk = new byte[count - got];
                int n = port.Read(chunk);
                if (n <= 0)
                    return null;
                Array.Copy(chunk, 0, result, got, n);
                got += n;
            }
            return result;
        }

        private static ushort Crc(List<byte> bytes, int start, int count)
        {
            ushort crc = 0;
            for (int i = start; i < start + count; i++)
                CRC16.CRCByte(ref crc, bytes[i]);
            return crc;
        }
    }
}
