using System;
using System.IO;

namespace Garvevex.Modbus
{
    /// <summary>
    /// Sends LocalFile to the device as RemoteFile over file records (see ModbusMap). The device
    /// stores it when the item is closed, after the last packet.
    /// </summary>
    public class FileSend : DeviceActions.FileSend
    {
        protected SerialMaster master;
        private readonly ItemPackets packets = new ItemPackets();

        public FileSend(SerialMaster master)
        {
            this.master = master;
            DataBytesPerPacket = ModbusMap.MaxPacketBytes;
        }

        public int DataBytesPerPacket { get; set; }

        public override int CurrentPacket
        {
            get { return packets.Current; }
        }

        public override int TotalPackets
        {
            get { return packets.Total; }
        }

        protected override void SendFile()
        {
            packets.Current = 0;
            byte[] data = File.ReadAllBytes(localFile);
            int packet = packets.Count(data.Length, DataBytesPerPacket);
            status = "Opening " + remoteFile + "...";
            ModbusMap.OpenItem(master, ModbusMap.OpenFileWrite, remoteFile, DateTime.MinValue, DateTime.MinValue, data.Length);
            for (int offset = 0; offset < data.Length; offset += packet)
            {
                if (cancel)
                {
                    // the item is left open without being stored, so the device keeps its old file
                    status = "Cancelled";
                    return;
                }
                status = string.Format("Sending packet {0} of {1}", packets.Current + 1, packets.Total);
                ModbusMap.WriteItem(master, offset, data, offset, Math.Min(packet, data.Length - offset));
                packets.Current++;
            }
            ModbusMap.Close(master);
            status = string.Format("Sent {0} bytes", data.Length);
        }
    }
}
