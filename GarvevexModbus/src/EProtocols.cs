namespace Garvevex.Modbus
{
    /// <summary>
    /// Modbus serial framing used by SerialMaster. The values are stored in SDRPoll setup files,
    /// so the members must not be reordered.
    /// </summary>
    public enum EProtocols
    {
        RTU,
        ASCII
    }
}
