namespace Ixtarex.Engine
{
    /// <summary>
    /// What a network packet holds, written at its start in as few bits as the member count needs.
    /// </summary>
    public enum NetworkPacketType
    {
        /// <summary>
        /// Remote calls, one after the other until the packet ends.
        /// </summary>
        RPC,
        /// <summary>
        /// Changed values of [Sync] members.
        /// </summary>
        Synchronization
    }
}
