// CRC16 design (the one definition; ST0 and the stand-in station both use it):
//   CRC-16/CCITT, polynomial 0x1021, not reflected (most significant bit first),
//   no final XOR. The initial value is given by the caller (ST0 starts from 0,
//   which makes it the CRC-16/XMODEM form; check value of "123456789" = 0x31C3).
//   Each call folds one byte into the running crc.

using System;

namespace Garvevex.SCP
{
    /// <summary>
    /// CRC-16/CCITT (polynomial 0x1021, MSB first), computed one byte at a time.
    /// </summary>
    public static class CRC16
    {
        private const ushort Polynomial = 0x1021;

        /// <summary>
        /// Folds byte b into crc.
        /// </summary>
        public static void CRCByte(ref ushort crc, byte b)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
            {
                if ((crc & 0x8000) != 0)
                    crc = (ushort)((crc << 1) ^ Polynomial);
                else
                    crc = (ushort)(crc << 1);
            }
        }
    }
}
