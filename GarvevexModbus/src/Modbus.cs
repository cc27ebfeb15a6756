using System;
using System.Diagnostics;

namespace Garvevex.Modbus
{
    /// <summary>
    /// Single device commands (see ModbusMap).
    /// </summary>
    public class Modbus
    {
        protected SerialMaster master;

        public Modbus(SerialMaster master)
        {
            this.master = master;
        }

        /// <summary>
        /// Stops recording; true when the device then reports it stopped.
        /// </summary>
        public bool StopRecording()
        {
            try
            {
                master.WriteRegisters(ModbusMap.Recording, new ushort[] { 0 });
                return master.ReadRegisters(ModbusMap.Recording, 1)[0] == 0;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Stop recording failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Restarts the device; true when it acknowledged.
        /// </summary>
        public bool Reboot()
        {
            try
            {
                master.WriteRegisters(ModbusMap.Reboot, new ushort[] { 1 });
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Reboot failed: " + e.Message);
                return false;
            }
        }
    }
}
