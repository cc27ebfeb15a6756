namespace Garvevex.Monitor
{
    /// <summary>
    /// Protocols of the monitor-family loggers (Radar, Bubbler, Satlink3/XLink), reached over the
    /// command-line console.
    /// </summary>
    public enum EProtocols
    {
        Monitor,
        Garvevex
    }
}
