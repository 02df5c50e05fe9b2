using System;
#if ASPECTS
using Ixtarex.Aspects;
#endif
using Ixtarex.Sequences;
using Ixtarex.Util;
using ComponentAttribute = Ixtarex.Engine.ComponentAttribute;

namespace Ixtarex.Engine
{
    using Math = System.Math;
    [Scriptable]
    [Component("Scripting/Trigger Zone Radius", false)]
    public class TriggerZoneRadiusComponent : TriggerZoneComponent
    {
        private float radius;
        private float radiusSQ;

        [Radius]
        public float Radius
        {
            get
            {
                return radius;
            }

            set
            {
                radius = value;
                radiusSQ = value * value;
            }
        }

        public TriggerZoneRadiusComponent()
        {

        }

        protected override bool IsInZone(Vector3 position)
        {
            float sqDist = Vector3.DistanceSq(position, GameObject.WorldPosition);
            if (sqDist < radiusSQ)
            {
                return true;
            }
            return false;
        }
    }
}
