/*
 * Fetches a device file over Modbus file records on the action's worker thread. GetFile opens the
 * file for reading to learn its size, then lets ItemPackets read and close it packet by packet
 * while updating status and the packet counters. LocalFile is written afterwards unless the action
 * was cancelled.
 */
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
        private readonly ItemPackets packets = new ItemPackets();

        public FileGet(SerialMaster master)
        {
            this.master = master;
            // ItemPackets clamps this later: 0 or 500 gives 224, and 101 gives 100.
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

        protected override void GetFile()
        {
            packets.Current = 0;
            status = "Opening " + remoteFile + "...";
            int size;
            try
            {
                size = ModbusMap.OpenItem(master, ModbusMap.OpenFileRead, remoteFile, DateTime.MinValue, DateTime.MinValue, 0);
            }
            catch (ModbusException e)
            {
                // Code 2 means there is no such file; other exceptions reach Run and become
                // Error/Status.
                if (e.Code != 2)
                    throw;
                throw new IOException("Device has no file " + remoteFile);
            }
            byte[] data = packets.Read(master, size, DataBytesPerPacket, "Getting packet {0} of {1}", () => cancel, s => status = s);
            // Read has already closed the item, and cancelling leaves LocalFile untouched.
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
