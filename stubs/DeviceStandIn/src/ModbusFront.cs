// Stand-in for the field data loggers (see Device.cs): the Modbus slave front of the Xpert, Alpha
// and SDR loggers, plain emulation following Garvevex.Modbus.ModbusMap, not a rebuilt device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Garvevex.Modbus;

namespace DeviceStandIn
{
    /// <summary>
    /// Answers Modbus requests for the device's ID in RTU or ASCII framing (a frame starting with
    /// ':' is taken as ASCII, so device ID 58 cannot be used in RTU here). Requests for another ID
    /// and damaged frames get no answer, as on a real bus. Every log name serves the readings of
    /// log.csv; files are those of the device folder.
    /// </summary>
    public class ModbusFront
    {
        private readonly Device device;
        private readonly Stream stream;
        private readonly ushort[] registers = new ushort[ModbusMap.Open + 1];
        private byte pushedBack;
        private bool hasPushedBack;

        // the open item: its bytes, and the file it is stored to on close when open for writing
        private byte[] item;
        private string writePath;

        // the one line printed for the request being handled
        private string line;

        public ModbusFront(Device device, Stream stream)
        {
            this.device = device;
            this.stream = stream;
        }

        public void Run()
        {
            while (true)
            {
                byte[] first = ReadExact(1);
                if (first == null)
                    return;
                pushedBack = first[0];
                hasPushedBack = true;
                EProtocols protocol = first[0] == ':' ? EProtocols.ASCII : EProtocols.RTU;

                byte[] adu;
                try
                {
                    adu = ModbusFrame.Read(protocol, true, ReadExact);
                }
                catch (ModbusException e)
                {
                    device.Print("modbus frame rejected: " + e.Message);
                    continue;
                }
                if (adu == null)
                    return;
                if (adu[0] != device.DeviceID)
                {
                    device.Print("modbus request for device ID " + adu[0] + " ignored (this is ID " + device.DeviceID + ")");
                    continue;
                }

                var pdu = new byte[adu.Length - 1];
                Array.Copy(adu, 1, pdu, 0, pdu.Length);
                byte[] answer;
                line = "modbus function " + pdu[0];
                try
                {
                    answer = Handle(pdu);
                    device.Print(line);
                }
                catch (ModbusException e)
                {
                    device.Print(line + ": exception " + e.Code + ", " + e.Message);
                    answer = new byte[] { (byte)(pdu[0] | 0x80), (byte)e.Code };
                }

                var reply = new byte[answer.Length + 1];
                reply[0] = adu[0];
                Array.Copy(answer, 0, reply, 1, answer.Length);
                byte[] frame = ModbusFrame.Encode(protocol, reply);
                stream.Write(frame, 0, frame.Length);
            }
        }

        private byte[] ReadExact(int count)
        {
            var buf = new byte[count];
            int have = 0;
            if (hasPushedBack)
            {
                buf[have++] = pushedBack;
                hasPushedBack = false;
            }
            while (have < count)
            {
                int n = stream.Read(buf, have, count - have);
                if (n <= 0)
                    return null;
                have += n;
            }
            return buf;
        }

        private byte[] Handle(byte[] pdu)
        {
            switch (pdu[0])
            {
                case ModbusFrame.ReadHoldingRegisters:
                    return ReadRegisters(Word(pdu, 1), Word(pdu, 3));
                case ModbusFrame.WriteMultipleRegisters:
                    return WriteRegisters(pdu);
                case ModbusFrame.ReadFileRecord:
                case ModbusFrame.WriteFileRecord:
                    return FileRecords(pdu);
                default:
                    throw new ModbusException(1, "function " + pdu[0] + " not supported");
            }
        }

        private static int Word(byte[] data, int pos)
        {
            return (data[pos] << 8) | data[pos + 1];
        }

        private static bool InMap(int reg)
        {
            return reg <= ModbusMap.Clock + 5 || reg == ModbusMap.Recording || reg == ModbusMap.Reboot
                || (reg >= ModbusMap.Name && reg <= ModbusMap.Open);
        }

        private byte[] ReadRegisters(int start, int count)
        {
            line = "modbus read registers " + start + "-" + (start + count - 1);
            ushort[] clock = ModbusMap.TimeToRegisters(device.Now);
            var answer = new byte[2 + 2 * count];
            answer[0] = ModbusFrame.ReadHoldingRegisters;
            answer[1] = (byte)(2 * count);
            for (int i = 0; i < count; i++)
            {
                int reg = start + i;
                if (!InMap(reg))
                    throw new ModbusException(2, "register " + reg + " not in the map");
                int value;
                if (reg <= ModbusMap.Clock + 5)
                    value = clock[reg - ModbusMap.Clock];
                else if (reg == ModbusMap.Recording)
                    value = device.Recording ? 1 : 0;
                else if (reg == ModbusMap.Size && item != null && writePath == null)
                    value = item.Length >> 16;
                else if (reg == ModbusMap.Size + 1 && item != null && writePath == null)
                    value = item.Length & 0xFFFF;
                else if (reg >= ModbusMap.Name)
                    value = registers[reg];
                else
                    value = 0;
                answer[2 + 2 * i] = (byte)(value >> 8);
                answer[3 + 2 * i] = (byte)value;
            }
            return answer;
        }

        private byte[] WriteRegisters(byte[] pdu)
        {
            int start = Word(pdu, 1);
            int count = Word(pdu, 3);
            if (pdu.Length < 6 + 2 * count)
                throw new ModbusException(3, "byte count does not match");
            line = "modbus write registers " + start + "-" + (start + count - 1);
            var values = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                if (!InMap(start + i))
                    throw new ModbusException(2, "register " + (start + i) + " not in the map");
                values[i] = (ushort)Word(pdu, 6 + 2 * i);
            }

            for (int i = 0; i < count; i++)
            {
                int reg = start + i;
                if (reg <= ModbusMap.Clock + 5)
                {
                    if (reg != ModbusMap.Clock || count - i < 6)
                        throw new ModbusException(2, "the clock is written as six registers from " + ModbusMap.Clock);
                    try
                    {
                        device.SetClock(ModbusMap.RegistersToTime(values, i));
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        throw new ModbusException(3, "not a time");
                    }
                    i += 5;
                }
                else if (reg == ModbusMap.Recording)
                {
                    device.Recording = values[i] != 0;
                    line += ", recording " + (device.Recording ? "on" : "off");
                }
                else if (reg == ModbusMap.Reboot)
                {
                    if (values[i] == 1)
                    {
                        device.Reboots++;
                        line += ", reboot";
                    }
                }
                else
                {
                    registers[reg] = values[i];
                    if (reg == ModbusMap.Open)
                        OpenItem(values[i]);
                }
            }
            return new byte[] { pdu[0], pdu[1], pdu[2], pdu[3], pdu[4] };
        }

        private void OpenItem(int open)
        {
            string name = ModbusMap.RegistersToName(registers, ModbusMap.Name);
            if (open == ModbusMap.CloseItem)
            {
                if (item != null && writePath != null)
                {
                    try
                    {
                        File.WriteAllBytes(writePath, item);
                    }
                    catch (Exception e)
                    {
                        throw new ModbusException(4, "storing " + writePath + " failed: " + e.Message);
                    }
                    line += ", stored " + item.Length + " bytes as " + Path.GetFileName(writePath);
                }
                item = null;
                writePath = null;
                return;
            }

            item = null;
            writePath = null;
            if (open == ModbusMap.OpenFileRead)
            {
                string path = device.PathOf(name);
                if (!File.Exists(path))
                    throw new ModbusException(2, "no file " + name);
                item = File.ReadAllBytes(path);
                line += ", opened " + name + " for reading, " + item.Length + " bytes";
            }
            else if (open == ModbusMap.OpenLogRead)
            {
                DateTime from, to;
                try
                {
                    from = ModbusMap.RegistersToTime(registers, ModbusMap.Span);
                    to = ModbusMap.RegistersToTime(registers, ModbusMap.Span + 6);
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new ModbusException(3, "log span is not a time");
                }
                var text = new StringBuilder();
                List<string> lines = device.LogLines(from, to);
                foreach (string line in lines)
                    text.Append(line).Append("\r\n");
                item = Encoding.ASCII.GetBytes(text.ToString());
                line += ", opened log " + name + " " + from.ToString("yyyy-MM-dd HH:mm:ss", Device.Invariant) + " to "
                    + to.ToString("yyyy-MM-dd HH:mm:ss", Device.Invariant) + ", " + lines.Count + " lines";
            }
            else if (open == ModbusMap.OpenFileWrite)
            {
                item = new byte[(registers[ModbusMap.Size] << 16) | registers[ModbusMap.Size + 1]];
                writePath = device.PathOf(name);
                line += ", opened " + name + " for writing, " + item.Length + " bytes";
            }
            else
                throw new ModbusException(3, "open value " + open);
        }

        private byte[] FileRecords(byte[] pdu)
        {
            bool write = pdu[0] == ModbusFrame.WriteFileRecord;
            if (item == null || write != (writePath != null))
                throw new ModbusException(2, "no item open for " + (write ? "writing" : "reading"));
            int end = Math.Min(pdu.Length, 2 + pdu[1]);
            var answer = new List<byte> { pdu[0], 0 };
            int pos = 2;
            int start = -1;
            while (pos + 7 <= end)
            {
                if (pdu[pos] != 6)
                    throw new ModbusException(2, "reference type " + pdu[pos]);
                int offset = (Word(pdu, pos + 1) - 1) * ModbusMap.FileBytes + 2 * Word(pdu, pos + 3);
                int bytes = 2 * Word(pdu, pos + 5);
                if (Word(pdu, pos + 1) < 1 || Word(pdu, pos + 3) >= ModbusMap.FileBytes / 2 || offset + bytes > item.Length + item.Length % 2)
                    throw new ModbusException(2, "records outside the item");
                if (start < 0)
                    start = offset;
                line = "modbus " + (write ? "write" : "read") + " file records, " + (offset + bytes - start) + " bytes at " + start;
                if (write)
                {
                    if (pos + 7 + bytes > end)
                        throw new ModbusException(3, "byte count does not match");
                    Array.Copy(pdu, pos + 7, item, offset, Math.Min(bytes, item.Length - offset));
                    pos += 7 + bytes;
                }
                else
                {
                    answer.Add((byte)(bytes + 1));
                    answer.Add(6);
                    for (int i = 0; i < bytes; i++)
                        answer.Add(offset + i < item.Length ? item[offset + i] : (byte)0);
                    pos += 7;
                }
            }
            if (write)
            {
                var echo = new byte[end];
                Array.Copy(pdu, echo, end);
                return echo;
            }
            answer[1] = (byte)(answer.Count - 2);
            return answer.ToArray();
        }
    }
}
