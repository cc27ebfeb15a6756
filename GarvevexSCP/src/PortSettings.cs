using System;
using Garvevex.SerialComm;

namespace Garvevex.SCP
{
    /// <summary>
    /// Port settings an SCP link starts with: 8 data bits, no parity, one stop bit, no flow
    /// control, the given baud, a reply allowed replyTimeout ms and a 500 ms gap inside a frame.
    /// </summary>
    [Serializable]
    public class SCPPortSettings : DetailedPortSettings
    {
        public SCPPortSettings(BaudRates baud, uint replyTimeout)
        {
            BasicSettings.BaudRate = baud;
            BasicSettings.ByteSize = 8;
            BasicSettings.Parity = Parity.None;
            BasicSettings.StopBits = StopBits.One;
            FlowControl = FlowControl.None;
            ReadIntervalTimeout = 500;
            ReadTotalTimeoutConstant = replyTimeout;
            ReadTotalTimeoutMultiplier = 0;
            WriteTotalTimeoutConstant = replyTimeout;
            WriteTotalTimeoutMultiplier = 0;
        }
    }

    [Serializable]
    public class SatlinkDirectSettings : SCPPortSettings
    {
        public SatlinkDirectSettings() : base(BaudRates.BPS9600, 3000) { }
    }

    [Serializable]
    public class SatlinkModemSettings : SCPPortSettings
    {
        public SatlinkModemSettings() : base(BaudRates.BPS9600, 10000) { }
    }

    [Serializable]
    public class SatlinkIPSettings : SCPPortSettings
    {
        public SatlinkIPSettings() : base(BaudRates.BPS9600, 10000) { }
    }

    [Serializable]
    public class SDRDirectSettings : SCPPortSettings
    {
        public SDRDirectSettings() : base(BaudRates.BPS9600, 3000) { }
    }

    [Serializable]
    public class SDRModemSettings : SCPPortSettings
    {
        public SDRModemSettings() : base(BaudRates.BPS9600, 10000) { }
    }

    [Serializable]
    public class SDRIPSettings : SCPPortSettings
    {
        public SDRIPSettings() : base(BaudRates.BPS9600, 10000) { }
    }
}
