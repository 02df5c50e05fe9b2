namespace Ixtarex.Engine
{
    /// <summary>
    /// How a socket or channel delivers data. The numeric value is sent as the "type" of an
    /// OpenChannel request, so the values are fixed.
    /// </summary>
    public enum TransportProtocol
    {
        Reliable = 0,
        Unreliable = 1
    }
}
