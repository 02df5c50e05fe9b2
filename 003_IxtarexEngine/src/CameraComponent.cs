/*
 * Declares the ApplyTransform flags (Projection 1, View 2, All 3) and the two FOV axis modes.
 */
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
    partial class CameraComponent
    {
        public enum CameraTransformBit
        {
            Projection = 1 << 0,
            View = 1 << 1,
            All = Projection | View,
        }

        public enum FOVModeType
        {
            Horizontal = 0,
            Vertical = 1,
        }
    }
}
