using Ixtarex.Aspects;
using System.ComponentModel;

namespace Ixtarex.Engine {
    [Component("Network/Unsynchronizable")]
    [KeepInHeadlessMode(true)]
    public partial class UnsynchronizableComponent : Component, IFastAccess {
    }
}
