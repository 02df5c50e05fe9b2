/*
 * Attribute for synchronized members, recording ownership, bit width, reliability and how
 * dirtiness is detected.
 */
using System;

namespace Ixtarex.Engine {
    public class SyncAttribute : Attribute {
        public enum DirtyAttributeMode {
            StreamCompare,
            NotifySet,
            Manual
        }

        public bool ClientOwner { get; private set; }

        public int Bits { get; private set; }

        public bool Reliable { get; private set; }

        public bool UseStreamCompare { get { return DirtyMode == DirtyAttributeMode.StreamCompare; } }

        public DirtyAttributeMode DirtyMode { get; private set; }

        public SyncAttribute(bool clientOwner = false, bool reliable = false, int bits = 0, DirtyAttributeMode mode = DirtyAttributeMode.StreamCompare) {
            ClientOwner = clientOwner;

            Bits = bits;
            Reliable = reliable;
            // Non-reliable members always use StreamCompare, e.g. reliable false with Manual still
            // yields StreamCompare.
            DirtyMode = Reliable ? mode : DirtyAttributeMode.StreamCompare;
        }
    }

    /// <summary>
    /// Fixes reliable to true, so the requested mode is always honored.
    /// </summary>
    public class SyncReliableAttribute : SyncAttribute {
        public SyncReliableAttribute(bool clientOwner = false, int bits = 0, DirtyAttributeMode mode = DirtyAttributeMode.StreamCompare)
            : base(clientOwner, true, bits, mode) { }
    }
}
