using System;
using Garvevex.SerialComm;

namespace Garvevex.SCP
{
    /// <summary>
    /// An SCP link over a serial, modem or TCP/IP port (framing: see Packet.cs). A log transfer
    /// leaves SCP for a YModem transfer: OpenYModem, ReceiveYModemFile, CloseYModem.
    /// </summary>
    [Serializable]
    public class SCPPort
    {
        private SerialPort port;

        [NonSerialized]
        private YModem ymodem;

        public SCPPort(DetailedPortSettings settings)
        {
            port = new SerialPort("COM1", settings);
        }

        public SerialPort Port
        {
            get { return port; }
            set { port = value; }
        }

        public void Open()
        {
            port.Open();
        }

        public void Close()
        {
            if (port.IsOpen)
                port.Close();
        }

        /// <summary>
        /// Sends request and reads its reply into response. False when no valid reply came; the
        /// response is emptied first either way.
        /// </summary>
        public bool Send(Packet request, Packet response)
        {
            response.Clear();
            response.Opcode = EOpcodes.None;
            port.FlushInput();
            port.Write(request.ToFrame());
            Packet reply = new Packet();
            if (!reply.ReadFrame(port) || !reply.IsReply || reply.Opcode != request.Opcode)
                return false;
            response.Opcode = reply.Opcode;
            response.IsReply = true;
            response.AddData(reply.GetData());
            return true;
        }

        /// <summary>
        /// Bytes of the file in the current YModem transfer (0 until its size is known).
        /// </summary>
        public int TotalYModemBytes
        {
            get
            {
                YModem y = ymodem;
                return y == null ? 0 : (int)y.GetTotal();
            }
        }

        public int CurrentYModemPacket
        {
            get
            {
                YModem y = ymodem;
                return y == null ? 0 : y.nPacketCount;
            }
        }

        /// <summary>
        /// Stops a running transfer; may be called from another thread.
        /// </summary>
        public void AbortYmodemXfer()
        {
            YModem y = ymodem;
            if (y != null)
                y.Abort();
        }

        /// <summary>
        /// Switches the port to baud for a YModem transfer; returns the baud it had before.
        /// </summary>
        public BaudRates OpenYModem(BaudRates baud)
        {
            BaudRates previous = port.Settings.BaudRate;
            port.Settings.BaudRate = baud;
            ymodem = new YModem(port);
            return previous;
        }

        public bool ReceiveYModemFile(string path)
        {
            return ymodem.ReceiveFile(path);
        }

        public string GetYModemError()
        {
            return ymodem.GetYModemError(ymodem.GetYModemErrorCode());
        }

        /// <summary>
        /// Ends the YModem transfer and puts the port back to restoreBaud.
        /// </summary>
        public void CloseYModem(BaudRates restoreBaud)
        {
            port.Settings.BaudRate = restoreBaud;
        }
    }

    [Serializable]
    public class SatlinkSCPPort : SCPPort
    {
        public SatlinkSCPPort()
            : base(new SatlinkDirectSettings())
        {
        }
    }

    [Serializable]
    public class SDRSCPPort : SCPPort
    {
        public SDRSCPPort()
            : base(new SDRDirectSettings())
        {
        }
    }
}
