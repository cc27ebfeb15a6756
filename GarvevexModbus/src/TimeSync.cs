using System;

namespace Garvevex.Modbus
{
    /// <summary>
    /// Sets the device clock (registers 0-5, see ModbusMap) to local time plus LocalTimeOffset.
    /// </summary>
    public class TimeSync : DeviceActions.TimeSync
    {
        protected SerialMaster master;

        public TimeSync(SerialMaster master)
        {
            this.master = master;
        }

        protected override void Sync()
        {
            DateTime time = DateTime.Now + LocalTimeOffset;
            master.WriteRegisters(ModbusMap.Clock, ModbusMap.TimeToRegisters(time));
            status = "Device time set to " + time.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
