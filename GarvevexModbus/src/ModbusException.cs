using System;

namespace Garvevex.Modbus
{
    /// <summary>
    /// A Modbus exception answer from the device (code 1 illegal function, 2 illegal data address,
    /// 3 illegal data value, 4 device failure), or a frame that failed its CRC/LRC or format check
    /// (Code 0).
    /// </summary>
    public class ModbusException : Exception
    {
        public ModbusException(int code, string message)
            : base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }
}
