/*
 * Lists chat room states; Idle is implicitly zero, so a default value reads as Idle.
 */
namespace Ixtarex.OnlinePlatform
{
    public enum ChatRoomState
    {
        Idle,
        Listening,
        DisconnectedReplacedConnection,
        DisconnectedIdleRoom,
    }
}
