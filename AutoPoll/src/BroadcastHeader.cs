/*
 * Builds the header sent ahead of each data block on the broadcast port, either as readable
 * CRLF-separated text or as a fixed-size binary record. The binary record packs four ASCII fields
 * of 79 bytes each back to back, followed by a 4-byte length. Callers must set all four strings
 * before GetBytes, since it reads their Length.
 */
using System;
using System.Text;

namespace AutoPoll
{
    /// <summary>
    /// Defines the header used when sending text over
    /// the broadcast port
    /// </summary>
    public class BroadcastHeader 
    {
        static public readonly int NameWidth = 79;
        static public readonly int NameIdx = 0;
        static public readonly int TypeWidth = 79;
        static public readonly int TypeIdx = NameWidth;
        static public readonly int ActionWidth = 79;
        static public readonly int ActionIdx = TypeIdx + TypeWidth;
        static public readonly int ErrorWidth = 79;
        static public readonly int ErrorIdx = ActionIdx + ActionWidth;
        static public readonly int LengthWidth = sizeof(int);
        static public readonly int LengthIdx = ErrorIdx + ErrorWidth;

        /// <summary>
        /// 4 × 79 + 4 = 320 bytes.
        /// </summary>
        static public readonly int HeaderSize = LengthIdx + LengthWidth;

        protected string name;
        protected string type;
        protected string action;
        protected string error;
        protected int dataLength;

        /// <summary>
        /// Setters keep the full string, while getters cut it to the field width, so reading a
        /// property shows what the binary form carries.
        /// </summary>
        public string Name { get { return name.Substring(0, min(name.Length, NameWidth)); } set { name = value; } }
        public string Type { get { return type.Substring(0, min(type.Length, TypeWidth)); } set { type = value; } }
        public string Action { get { return action.Substring(0, min(action.Length, ActionWidth)); } set { action = value; } }
        public string Error { get { return error.Substring(0, min(error.Length, ErrorWidth)); } set { error = value; } }
        public int DataLength { get { return dataLength; } set { dataLength = value; } }

        public byte[] GetBytes(bool Text)
        {
            byte[] ret;
            if (Text)
            {
                // The text form writes every field at full length, with no cut to the field
                // widths.
                StringBuilder sb = new StringBuilder("\r\n");
                sb.Append("Name: " + name + "\r\n");
                sb.Append("Type: " + type + "\r\n");
                sb.Append("Action: " + action + "\r\n");
                // An empty error is written as "None".
                if (error.Length > 0)
                    sb.Append("Error: " + error + "\r\n");
                else
                    sb.Append("Error: None\r\n");
                sb.Append("Data Length: " + dataLength.ToString() + "\r\n");
                
                System.Text.ASCIIEncoding ascii = new ASCIIEncoding();
                ret = ascii.GetBytes(sb.ToString());
            }
            else
            {
                ret = new byte[BroadcastHeader.HeaderSize];

                System.Text.ASCIIEncoding ascii = new ASCIIEncoding();
                // Bytes past the copied text keep the zeros of the new array. For example, a
                // 5-character name fills bytes 0–4 and leaves 74 zero bytes. Characters outside
                // ASCII are encoded as '?'.
                ascii.GetBytes(name, 0, min(name.Length, BroadcastHeader.NameWidth), ret, BroadcastHeader.NameIdx);
                ascii.GetBytes(type, 0, min(type.Length, BroadcastHeader.TypeWidth), ret, BroadcastHeader.TypeIdx);
                ascii.GetBytes(action, 0, min(action.Length, BroadcastHeader.ActionWidth), ret, BroadcastHeader.ActionIdx);
                ascii.GetBytes(error, 0, min(error.Length, BroadcastHeader.ErrorWidth), ret, BroadcastHeader.ErrorIdx);

                byte[] ascDataLength = BitConverter.GetBytes(dataLength); // use this class so big endian/little endian is swapped properly
                // The bytes go out in the reverse of BitConverter order, so on a little-endian
                // machine the length is sent big-endian. For example, 300 (0x0000012C) is written
                // as 00 00 01 2C.
                ret[BroadcastHeader.LengthIdx + 0] = ascDataLength[3];
                ret[BroadcastHeader.LengthIdx + 1] = ascDataLength[2];
                ret[BroadcastHeader.LengthIdx + 2] = ascDataLength[1];
                ret[BroadcastHeader.LengthIdx + 3] = ascDataLength[0];
            }
            return ret;
        }

        protected int min(int a, int b) { if (a < b) return a; else return b; }

    }
}
