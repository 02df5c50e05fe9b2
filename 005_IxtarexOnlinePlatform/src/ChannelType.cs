/*
 * Enumerates channel kinds; Undefined is zero, so unset values default to it.
 */
namespace Ixtarex.OnlinePlatform
{
    public enum ChannelType{
        Undefined = 0,
        Room = 1,
        Channel = 2,
    }
}
