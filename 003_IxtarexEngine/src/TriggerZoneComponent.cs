using System;
using System.Collections.Generic;
using System.Linq;
#if ASPECTS
using Ixtarex.Aspects;
#endif
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
    public class TriggerZoneEventArgs : EventArgs
    {
        public TriggerZoneEventArgs(GameObject gameObject)
        {
            GameObject = gameObject;
        }

        public GameObject GameObject { get; private set; }
    }

    [Scriptable]
    public abstract class TriggerComponent : Component
    {
        [Scriptable]
        public event EventHandler<TriggerZoneEventArgs> Entered;

        [Scriptable]
        public event EventHandler<TriggerZoneEventArgs> Exited;

        public bool TriggerOncePerTarget { get; set; }
        private List<GameObject> targetsAlreadyTriggeredEntered = new List<GameObject>(); 
        private List<GameObject> targetsAlreadyTriggeredExited = new List<GameObject>(); 

        public override void OnUpdate()
        {
            foreach (var target in GetTargets())
            {
                bool inZone = IsInZone(target.WorldPosition);
                bool previousFrame = enteredTargets.Contains(target);
                if (inZone && !previousFrame)
                {
                    if (Entered != null)
                    {
                        if (TriggerOncePerTarget)
                        {
                            if (!targetsAlreadyTriggeredEntered.Contains(target))
                            {
                                Entered(this, new TriggerZoneEventArgs(target));
                                targetsAlreadyTriggeredEntered.Add(target);
                            }
                        }
                        else
                        {
                            Entered(this, new TriggerZoneEventArgs(target));
                        }
                    }
                    enteredTargets.Add(target);
                }
                else if (!inZone && previousFrame)
                {
                    if (Exited != null)
                    {
                        if (TriggerOncePerTarget)
                        {
                            if (!targetsAlreadyTriggeredExited.Contains(target))
                            {
                                Exited(this, new TriggerZoneEventArgs(target));
                                targetsAlreadyTriggeredExited.Add(target);
                            }
                        }
                        else
                        {
                            Exited(this, new TriggerZoneEventArgs(target));
                        }
                    }
                    enteredTargets.Remove(target);
                }
            }
        }

        protected abstract IEnumerable<GameObject> GetTargets();
        protected abstract bool IsInZone(Vector3 position);
        protected HashSet<GameObject> enteredTargets = new HashSet<GameObject>();
    }

    [Scriptable]
    public abstract class TriggerZoneComponent : TriggerComponent
    {
        public List<string> TargetPaths { get; set; }

        public override void OnStart()
        {
            base.OnStart();
            targets = new List<GameObject>();
            refreshTargets();
        }

        protected void refreshTargets()
        {
            if (TargetPaths != null)
            {
                foreach (var path in TargetPaths)
                {
                    var target = GameObject.FindObject(path);
                    if (target != null && !targets.Contains(target))
                    {
                        targets.Add(target);
                    }
                }
            }
        }

        protected override IEnumerable<GameObject> GetTargets()
        {
            return targets.Where(x => x != null);
        }

        protected List<GameObject> targets;
    }
}
