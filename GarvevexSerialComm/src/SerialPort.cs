using System;
using System.Diagnostics;
using System.Threading;

namespace Garvevex.SerialComm
{
    /// <summary>
    /// A serial line over System.IO.Ports.SerialPort with Win32 COMMTIMEOUTS read rules: Read
    /// returns when the buffer is full, when the line has been quiet for ReadIntervalTimeout after
    /// the first byte, or when ReadTotalTimeoutConstant + ReadTotalTimeoutMultiplier * length ms
    /// have passed (0 bytes if nothing came). A zero total (constant and multiplier) means no total
    /// limit, a zero interval no interval limit; an interval of uint.MaxValue with a zero total
    /// returns at once with whatever is waiting. SerialPortIP and Modem derive from it.
    /// </summary>
    [Serializable]
    public class SerialPort
    {
        private string portName;
        private DetailedPortSettings detailedSettings;

        [NonSerialized]
        private System.IO.Ports.SerialPort serial;

        /// <summary>
        /// Set by SerialPortIP.InterruptRead: a blocked Read returns at once.
        /// </summary>
        [NonSerialized]
        protected volatile bool readInterrupted;

        public SerialPort()
            : this("COM1", new HandshakeNone())
        {
        }

        public SerialPort(string portName, DetailedPortSettings settings)
        {
            this.portName = portName;
            detailedSettings = settings ?? new HandshakeNone();
        }

        public string PortName
        {
            get { return portName; }
            set { portName = value; }
        }

        public BasicPortSettings Settings
        {
            get { return DetailedSettings.BasicSettings; }
        }

        public DetailedPortSettings DetailedSettings
        {
            get
            {
                if (detailedSettings == null)
                    detailedSettings = new HandshakeNone();
                return detailedSettings;
            }
            set { detailedSettings = value; }
        }

        public virtual bool IsOpen
        {
            get { return serial != null && serial.IsOpen; }
        }

        /// <summary>
        /// Opens the line with the current settings; throws on failure.
        /// </summary>
        public virtual void Open()
        {
            if (IsOpen)
                Close();
            readInterrupted = false;
            BasicPortSettings b = Settings;
            var sp = new System.IO.Ports.SerialPort(portName, (int)b.BaudRate, ToPorts(b.Parity), b.ByteSize, ToPorts(b.StopBits));
            if (DetailedSettings.FlowControl == FlowControl.XonXoff)
                sp.Handshake = System.IO.Ports.Handshake.XOnXOff;
            else if (DetailedSettings.FlowControl == FlowControl.Hardware)
                sp.Handshake = System.IO.Ports.Handshake.RequestToSend;
            sp.Open();
            sp.DtrEnable = true;
            serial = sp;
        }

        public virtual void Close()
        {
            if (serial != null)
            {
                try
                {
                    serial.Close();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("SerialPort close: " + ex.Message);
                }
                serial = null;
            }
        }

        /// <summary>
        /// Reads under the COMMTIMEOUTS rules (see the class summary); returns the byte count, 0 on
        /// timeout, a closed link or an interrupted read.
        /// </summary>
        public int Read(byte[] buf)
        {
            DetailedPortSettings s = DetailedSettings;
            uint interval = s.ReadIntervalTimeout;
            long total = s.ReadTotalTimeoutConstant + (long)s.ReadTotalTimeoutMultiplier * buf.Length;
            if (interval == uint.MaxValue && total == 0)
                return ReadSome(buf, 0, buf.Length, 0);

            Stopwatch clock = Stopwatch.StartNew();
            int n = 0;
            while (n < buf.Length && !readInterrupted)
            {
                long wait = -1;
                if (total > 0)
                {
                    wait = total - clock.ElapsedMilliseconds;
                    if (wait <= 0)
                        break;
                }
                if (n > 0 && interval > 0 && (wait < 0 || wait > interval))
                    wait = interval;
                int got = ReadSome(buf, n, buf.Length - n, (int)Math.Min(wait, int.MaxValue));
                if (got <= 0)
                    break;
                n += got;
            }
            return n;
        }

        public virtual void Write(byte[] buf)
        {
            if (serial == null)
                throw new InvalidOperationException("Port not open");
            ApplyBaud();
            long t = DetailedSettings.WriteTotalTimeoutConstant + (long)DetailedSettings.WriteTotalTimeoutMultiplier * buf.Length;
            serial.WriteTimeout = t > 0 ? (int)Math.Min(t, int.MaxValue) : System.IO.Ports.SerialPort.InfiniteTimeout;
            serial.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Discards input that has arrived and not been read.
        /// </summary>
        public virtual void FlushInput()
        {
            if (serial != null)
                serial.DiscardInBuffer();
        }

        /// <summary>
        /// True when input is waiting.
        /// </summary>
        public virtual bool KeyPressed()
        {
            return serial != null && serial.BytesToRead > 0;
        }

        /// <summary>
        /// Sets the five COMMTIMEOUTS values (ms) in DetailedSettings; works before Open too.
        /// </summary>
        public void SetCommTimeouts(uint readInterval, uint readTotalConstant, uint readTotalMultiplier, uint writeTotalConstant, uint writeTotalMultiplier)
        {
            DetailedPortSettings s = DetailedSettings;
            s.ReadIntervalTimeout = readInterval;
            s.ReadTotalTimeoutConstant = readTotalConstant;
            s.ReadTotalTimeoutMultiplier = readTotalMultiplier;
            s.WriteTotalTimeoutConstant = writeTotalConstant;
            s.WriteTotalTimeoutMultiplier = writeTotalMultiplier;
            UpdateCommTimeouts();
        }

        /// <summary>
        /// Applies DetailedSettings to an open port. Read and Write take the timeouts from
        /// DetailedSettings on every call, so only the line speed needs applying here.
        /// </summary>
        public virtual void UpdateCommTimeouts()
        {
            ApplyBaud();
        }

        /// <summary>
        /// Waits up to waitMs (-1: no limit) for input and reads what is there, at most count
        /// bytes; 0 on timeout, a closed link or an interrupted read.
        /// </summary>
        protected virtual int ReadSome(byte[] buf, int offset, int count, int waitMs)
        {
            if (serial == null)
                return 0;
            ApplyBaud();
            Stopwatch clock = Stopwatch.StartNew();
            while (!readInterrupted && serial != null && serial.IsOpen)
            {
                int avail = serial.BytesToRead;
                if (avail > 0)
                    return serial.Read(buf, offset, Math.Min(count, avail));
                if (waitMs >= 0 && clock.ElapsedMilliseconds >= waitMs)
                    break;
                Thread.Sleep(5);
            }
            return 0;
        }

        internal int ReadAvailable(byte[] buf, int offset, int count, int waitMs)
        {
            return ReadSome(buf, offset, count, waitMs);
        }

        private void ApplyBaud()
        {
            if (serial != null && serial.IsOpen && serial.BaudRate != (int)Settings.BaudRate)
                serial.BaudRate = (int)Settings.BaudRate;
        }

        private static System.IO.Ports.Parity ToPorts(Parity p)
        {
            switch (p)
            {
                case Parity.Odd: return System.IO.Ports.Parity.Odd;
                case Parity.Even: return System.IO.Ports.Parity.Even;
                case Parity.Mark: return System.IO.Ports.Parity.Mark;
                case Parity.Space: return System.IO.Ports.Parity.Space;
                default: return System.IO.Ports.Parity.None;
            }
        }

        private static System.IO.Ports.StopBits ToPorts(StopBits s)
        {
            switch (s)
            {
                case StopBits.OnePointFive: return System.IO.Ports.StopBits.OnePointFive;
                case StopBits.Two: return System.IO.Ports.StopBits.Two;
                default: return System.IO.Ports.StopBits.One;
            }
        }
    }
}
