using System;

namespace Garvevex.SerialComm
{
    /// <summary>
    /// Line speeds in bits per second. Both the BPS and the Win32 CBR_ spellings name the same
    /// values, so a rate can be sent to a device as a number and cast back from one.
    /// </summary>
    public enum BaudRates
    {
        BPS110 = 110,
        BPS300 = 300,
        BPS600 = 600,
        BPS1200 = 1200,
        BPS2400 = 2400,
        BPS4800 = 4800,
        BPS9600 = 9600,
        BPS14400 = 14400,
        BPS19200 = 19200,
        BPS38400 = 38400,
        BPS57600 = 57600,
        BPS115200 = 115200,
        CBR_110 = 110,
        CBR_300 = 300,
        CBR_600 = 600,
        CBR_1200 = 1200,
        CBR_2400 = 2400,
        CBR_4800 = 4800,
        CBR_9600 = 9600,
        CBR_14400 = 14400,
        CBR_19200 = 19200,
        CBR_38400 = 38400,
        CBR_57600 = 57600,
        CBR_115200 = 115200
    }

    public enum Parity
    {
        None,
        Odd,
        Even,
        Mark,
        Space
    }

    public enum StopBits
    {
        One,
        OnePointFive,
        Two
    }

    public enum FlowControl
    {
        None,
        XonXoff,
        Hardware
    }

    [Serializable]
    public class BasicPortSettings
    {
        public BaudRates BaudRate { get; set; }
        public byte ByteSize { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }

        public BasicPortSettings()
        {
            BaudRate = BaudRates.CBR_9600;
            ByteSize = 8;
            Parity = Parity.None;
            StopBits = StopBits.One;
        }
    }

    /// <summary>
    /// Line settings plus the five Win32 COMMTIMEOUTS values (milliseconds) that SerialPort.Read
    /// and Write follow.
    /// </summary>
    [Serializable]
    public class DetailedPortSettings
    {
        public BasicPortSettings BasicSettings { get; set; }
        public FlowControl FlowControl { get; set; }
        public uint ReadIntervalTimeout { get; set; }
        public uint ReadTotalTimeoutConstant { get; set; }
        public uint ReadTotalTimeoutMultiplier { get; set; }
        public uint WriteTotalTimeoutConstant { get; set; }
        public uint WriteTotalTimeoutMultiplier { get; set; }

        public DetailedPortSettings()
        {
            BasicSettings = new BasicPortSettings();
            FlowControl = FlowControl.None;
            ReadIntervalTimeout = 200;
            ReadTotalTimeoutConstant = 5000;
            ReadTotalTimeoutMultiplier = 0;
            WriteTotalTimeoutConstant = 5000;
            WriteTotalTimeoutMultiplier = 0;
        }
    }

    /// <summary>
    /// 9600 8N1 without flow control.
    /// </summary>
    [Serializable]
    public class HandshakeNone : DetailedPortSettings
    {
        public HandshakeNone()
        {
            FlowControl = FlowControl.None;
        }
    }
}
