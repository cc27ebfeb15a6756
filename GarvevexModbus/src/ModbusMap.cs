using System;
using System.Collections.Generic;
using System.Text;

namespace Garvevex.Modbus
{
    /// <summary>
    /// The device's Modbus map, used by the actions here and followed by the device stand-in.
    ///
    /// Holding registers (read 0x03, write 0x10), 16-bit values:
    ///   0-5    clock, device local time: year, month, day, hour, minute, second. Writing all six
    ///          sets the clock.
    ///   10     recording: 1 recording, 0 stopped. Writing 0 stops recording.
    ///   11     reboot: writing 1 restarts the device (after it has answered).
    ///   20-51  item name: up to 64 ASCII characters, two a register, the first in the high byte,
    ///          NUL padded. A file name, or a log name ("ssp.log", "data.log", "data", "events",
    ///          "all").
    ///   52-63  log span: start year, month, day, hour, minute, second, then the end likewise.
    ///   64-65  item size in bytes, high word first: read after opening an item for reading,
    ///          written before opening one for writing.
    ///   66     open: writing 1 opens the named file for reading, 2 opens for reading the named
    ///          log's lines whose time lies in the span (CSV text `MM/dd/yyyy,HH:mm:ss,...`, each
    ///          line ending CR LF), 3 opens the named file for writing the size given, 4 closes
    ///          the item (a file written is stored then, replacing the old one).
    /// Registers 20-66 are written in one 0x10 request, the device acting on them in order.
    ///
    /// File records (read 0x14, write 0x15, reference type 6) carry the open item: as in the
    /// standard, a file is 10000 records of one register, so byte offset o of the item is in
    /// file number 1 + o / 20000, record (o % 20000) / 2, the first byte in the high byte. One
    /// packet is one request of at most MaxPacketBytes bytes (a sub-request per file number
    /// touched); an odd last byte is padded with 0.
    ///
    /// Exception answers: 01 function not supported, 02 register or record outside the map or
    /// the item (or no item open, or no such file or log), 03 value not allowed (bad clock or
    /// open value), 04 the device failed storing a file.
    /// </summary>
    public static class ModbusMap
    {
        public const int Clock = 0;
        public const int Recording = 10;
        public const int Reboot = 11;
        public const int Name = 20;
        public const int NameRegisters = 32;
        public const int Span = 52;
        public const int Size = 64;
        public const int Open = 66;

        public const int OpenFileRead = 1;
        public const int OpenLogRead = 2;
        public const int OpenFileWrite = 3;
        public const int CloseItem = 4;

        public const int FileBytes = 20000;
        public const int MaxPacketBytes = 224;

        public static ushort[] TimeToRegisters(DateTime time)
        {
            return new ushort[] { (ushort)time.Year, (ushort)time.Month, (ushort)time.Day, (ushort)time.Hour, (ushort)time.Minute, (ushort)time.Second };
        }

        /// <summary>
        /// The time in values[offset..offset+5]; throws ArgumentOutOfRangeException for a value
        /// that is no time.
        /// </summary>
        public static DateTime RegistersToTime(ushort[] values, int offset)
        {
            return new DateTime(values[offset], values[offset + 1], values[offset + 2], values[offset + 3], values[offset + 4], values[offset + 5]);
        }

        public static ushort[] NameToRegisters(string name)
        {
            byte[] chars = Encoding.ASCII.GetBytes(name);
            if (chars.Length > 2 * NameRegisters)
                throw new ArgumentException("Name longer than " + 2 * NameRegisters + " characters: " + name);
            var values = new ushort[NameRegisters];
            for (int i = 0; i < chars.Length; i++)
                values[i / 2] |= (ushort)(i % 2 == 0 ? chars[i] << 8 : chars[i]);
            return values;
        }

        public static string RegistersToName(ushort[] values, int offset)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 2 * NameRegisters; i++)
            {
                ushort v = values[offset + i / 2];
                char c = (char)(i % 2 == 0 ? v >> 8 : v & 0xFF);
                if (c == '\0')
                    break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Packet size for a requested one: at most MaxPacketBytes, even, 0 or less giving the most.
        /// </summary>
        internal static int PacketBytes(int dataBytesPerPacket)
        {
            if (dataBytesPerPacket <= 0 || dataBytesPerPacket > MaxPacketBytes)
                return MaxPacketBytes;
            return Math.Max(2, dataBytesPerPacket & ~1);
        }

        /// <summary>
        /// Opens an item (registers 20-66 in one write) and returns its size (registers 64-65);
        /// for writing, size is the size to write.
        /// </summary>
        internal static int OpenItem(SerialMaster master, int open, string name, DateTime start, DateTime end, int size)
        {
            var values = new List<ushort>(NameToRegisters(name));
            values.AddRange(TimeToRegisters(start));
            values.AddRange(TimeToRegisters(end));
            values.Add((ushort)(size >> 16));
            values.Add((ushort)size);
            values.Add((ushort)open);
            master.WriteRegisters(Name, values.ToArray());
            if (open == OpenFileWrite)
                return size;
            ushort[] sizeRegs = master.ReadRegisters(Size, 2);
            return (sizeRegs[0] << 16) | sizeRegs[1];
        }

        internal static void Close(SerialMaster master)
        {
            master.WriteRegisters(Open, new ushort[] { CloseItem });
        }

        /// <summary>
        /// Reads count bytes (count even, or reaching the item's end) at offset of the open item.
        /// </summary>
        internal static byte[] ReadItem(SerialMaster master, int offset, int count)
        {
            List<int[]> subs = SubRequests(offset, count);
            var pdu = new byte[2 + 7 * subs.Count];
            pdu[0] = ModbusFrame.ReadFileRecord;
            pdu[1] = (byte)(7 * subs.Count);
            for (int i = 0; i < subs.Count; i++)
                PutSubRequest(pdu, 2 + 7 * i, subs[i]);

            byte[] answer = master.Transact(pdu);
            var data = new byte[count];
            int pos = 2;
            int have = 0;
            foreach (int[] sub in subs)
            {
                int bytes = 2 * sub[2];
                if (pos + 2 + bytes > answer.Length || answer[pos] != bytes + 1 || answer[pos + 1] != 6)
                    throw new ModbusException(0, "Malformed file record answer");
                Array.Copy(answer, pos + 2, data, have, Math.Min(bytes, count - have));
                have += bytes;
                pos += 2 + bytes;
            }
            return data;
        }

        /// <summary>
        /// Writes count bytes of data (from dataOffset) at offset of the open item.
        /// </summary>
        internal static void WriteItem(SerialMaster master, int offset, byte[] data, int dataOffset, int count)
        {
            List<int[]> subs = SubRequests(offset, count);
            int length = 0;
            foreach (int[] sub in subs)
                length += 7 + 2 * sub[2];
            var pdu = new byte[2 + length];
            pdu[0] = ModbusFrame.WriteFileRecord;
            pdu[1] = (byte)length;
            int pos = 2;
            int done = 0;
            foreach (int[] sub in subs)
            {
                PutSubRequest(pdu, pos, sub);
                int bytes = 2 * sub[2];
                Array.Copy(data, dataOffset + done, pdu, pos + 7, Math.Min(bytes, count - done));
                done += bytes;
                pos += 7 + bytes;
            }
            master.Transact(pdu);
        }

        /// <summary>
        /// { file number, record number, record count } for each file touched by count bytes at
        /// offset.
        /// </summary>
        private static List<int[]> SubRequests(int offset, int count)
        {
            var subs = new List<int[]>();
            int end = offset + count;
            while (offset < end)
            {
                int inFile = Math.Min(end - offset, FileBytes - offset % FileBytes);
                subs.Add(new int[] { 1 + offset / FileBytes, (offset % FileBytes) / 2, (inFile + 1) / 2 });
                offset += inFile + inFile % 2;
            }
            return subs;
        }

        private static void PutSubRequest(byte[] pdu, int pos, int[] sub)
        {
            pdu[pos] = 6;
            pdu[pos + 1] = (byte)(sub[0] >> 8);
            pdu[pos + 2] = (byte)sub[0];
            pdu[pos + 3] = (byte)(sub[1] >> 8);
            pdu[pos + 4] = (byte)sub[1];
            pdu[pos + 5] = (byte)(sub[2] >> 8);
            pdu[pos + 6] = (byte)sub[2];
        }
    }

    /// <summary>
    /// The packet count of one item transfer (FileGet, FileSend, LogDownload).
    /// </summary>
    internal class ItemPackets
    {
        public int Current;
        public int Total;

        // Counts the packets of size bytes; returns the packet size.
        public int Count(int size, int dataBytesPerPacket)
        {
            int packet = ModbusMap.PacketBytes(dataBytesPerPacket);
            Total = (size + packet - 1) / packet;
            return packet;
        }

        // Reads the open item packet by packet until done or cancelled, then closes it.
        public byte[] Read(SerialMaster master, int size, int dataBytesPerPacket, string status, Func<bool> cancelled, Action<string> setStatus)
        {
            int packet = Count(size, dataBytesPerPacket);
            var data = new byte[size];
            for (int offset = 0; offset < size && !cancelled(); offset += packet)
            {
                setStatus(string.Format(status, Current + 1, Total));
                byte[] part = ModbusMap.ReadItem(master, offset, Math.Min(packet, size - offset));
                Array.Copy(part, 0, data, offset, part.Length);
                Current++;
            }
            ModbusMap.Close(master);
            return data;
        }
    }
}
