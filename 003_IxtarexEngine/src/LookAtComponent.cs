using System;
#if ASPECTS
using Ixtarex.Aspects;
#endif
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
    using Math = System.Math;
    [KeepInHeadlessMode(false)] [Scriptable]
    [Component("Animation/Look At", false)]
    public class LookAtComponent : Component
    {
        public GameObject TargetGameObject { get; set; }

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (TargetGameObject != null)
            {
                Vector3 direction = (TargetGameObject.WorldPosition - GameObject.WorldPosition).GetNormalized();
                Quaternion rot = Quaternion.LookRotation(direction, GameObject.Up.GetNormalized());
                if (!rot.IsNaN && rot.IsValid)
                {
                    GameObject.WorldRotation = rot;
                }
            }
        }

        public override void OnEditorUpdate()
        {
            if (!World.IsRunning)
            {
                base.OnEditorUpdate();
                OnUpdate();
            }
        }
    }
}
