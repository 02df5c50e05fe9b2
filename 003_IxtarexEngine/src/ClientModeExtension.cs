/*
 * Counts a client mode as online only when it is neither the enum's default value nor Offline.
 */
namespace Ixtarex.Engine
{
    /// <summary>
    /// 客户端模式
    /// </summary>
    public static class ClientModeExtension
    {
        public static bool IsOnlineMode(this ClientComponent.ClientMode mode)
        {
            return mode != default(ClientComponent.ClientMode) && mode != ClientComponent.ClientMode.Offline;
        }
    }
}
