using System;
using System.IO;

namespace Garvevex.Modbus
{
    /// <summary>
    /// Fetches RemoteFile from the device into LocalFile over file records (see ModbusMap).
    /// LocalFile is written only once the whole file has come.
    /// </summary>
    public class FileGet : DeviceActions.FileGet
    {
        protected SerialMaster master;
        private int currentPacket;
        private int totalPackets;

        public FileGet(SerialMaster master)
        {
            this.master = master;
            DataBytesPerPacket = ModbusMap.MaxPacketBytes;
        }

        public int DataBytesPerPacket { get; set; }

        public override int CurrentPacket
        {
            get { return currentPacket; }
        }

        public override int TotalPackets
        {
            get { return totalPackets; }
        }

        protected override void GetFile()
        {
            currentPacket = 0;
            status = "Opening " + remoteFile + "...";
            int size;
            try
            {
                size = ModbusMap.OpenItem(master, ModbusMap.OpenFileRead, remoteFile, DateTime.MinValue, DateTime.MinValue, 0);
            }
            catch (ModbusException e)
            {
                if (e.Code != 2)
                    throw;
                throw new IOException("Device has no file " + remoteFile);
            }
            int packet = ModbusMap.PacketBytes(DataBytesPerPacket);
            totalPackets = (size + packet - 1) / packet;
            var data = new byte[size];
            for (int offset = 0; offset < size && !cancel; offset += packet)
            {
                status = string.Format("Getting packet {0} of {1}", currentPacket + 1, totalPackets);
                byte[] part = ModbusMap.ReadItem(master, offset, Math.Min(packet, size - offset));
                Array.Copy(part, 0, data, offset, part.Length);
                currentPacket++;
            }
            ModbusMap.Close(master);
            if (cancel)
            {
                status = "Cancelled";
                return;
            }
            File.WriteAllBytes(localFile, data);
            status = string.Format("Got {0} bytes", size);
        }
    }
}
