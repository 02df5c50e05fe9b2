using System;
#if ASPECTS
using Ixtarex.Aspects;
#endif
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
    using Math = System.Math;
    [Component("Scripting/Trigger Zone Box", false)] [Scriptable]
    public class TriggerZoneBoxComponent : TriggerZoneComponent
    {
        public AxisBox3 Zone { get; set; }

        public TriggerZoneBoxComponent()
        {
            Zone = AxisBox3.FromPointSize(Vector3.Zero, Vector3.One);
        }

        protected override bool IsInZone(Vector3 position)
        {
            Vector3 localSpacePosition = GameObject.WorldToObject(position);
            return Zone.Contains(localSpacePosition);
        }
    }
}
