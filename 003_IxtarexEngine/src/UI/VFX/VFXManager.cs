/*
 * Pools visual effects by file name so they can be reused instead of reloaded. GetInstance takes
 * an idle instance from the pool and rewinds it, or loads a new GameObject under world.Root. The
 * ReleaseMode chooses how the instance comes back: on the animator's "clipEnd" event, on removal
 * from stage, or only through ReleaseInstance. Every instance handed out also reparents itself the
 * first time it is added to stage. Destroy frees the GameObjects in the pools and in the clip-end
 * map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Media;

namespace Ixtarex.Engine.UI.VFX
{
    public class VFXManager
    {
        private World world;
        /// <summary>
        /// Holds idle instances per filename. ReleaseInstance adds an instance only when it is
        /// absent, so a list holds no duplicates.
        /// </summary>
        private Dictionary<string, List<VFX>> pools = new Dictionary<string, List<VFX>>();
        /// <summary>
        /// Keyed by GameObject because the animator event handler receives the GameObject as its
        /// sender.
        /// </summary>
        private Dictionary<GameObject, VFX> waitingForClipEnd = new Dictionary<GameObject, VFX>();
        
        public VFXManager(World world)
        {
            this.world = world;
        }
        
        public void Destroy()
        {
            // Instances that are still handed out in Manual or AutoRemovedFromStage mode are in
            // neither map, so this loop does not destroy them.
            foreach(var pool in pools)
            {
                foreach(var vfx in pool.Value)
                {
                    vfx.GameObject.Destroy();
                }
            }
            pools.Clear();
            
            foreach(var kvp in waitingForClipEnd)
            {
                // Unsubscribes before destroying so that a late clip-end event cannot reach this
                // manager.
                kvp.Value.AnimatorComponent.EventHandlers -= AnimatorComponent_EventHandlers;
                kvp.Key.Destroy();
            }
            waitingForClipEnd.Clear();
        }
        
        private List<VFX> GetPool(string filename)
        {
            List<VFX> result = null;
            // Creates an empty list the first time a filename is used, so ReleaseInstance works
            // for names that GetInstance has never seen.
            if (!pools.TryGetValue(filename, out result))
            {
                result = new List<VFX>();
                pools.Add(filename, result);
            }
            return result;
        }
        
        public VFX GetInstance(string filename, ReleaseMode mode = ReleaseMode.AutoRemovedFromStage)
        {
            VFX result = null;
            List<VFX> pool = GetPool(filename);
            if (pool.Count > 0)
            {
                result = pool.First();
                pool.Remove(result);
                // Rewinds a reused effect. It keeps whatever Loop setting it had when it was
                // released.
                result.Time = 0;
            }
            else
            {
                result = new VFX(world.Root.AddGameObjectFromFile(filename), filename);
                // Only newly loaded instances are forced to not loop.
                result.Loop = false;
            }
            
            switch (mode)
            {
                case ReleaseMode.AutoAtClipEnd:
                    // When there is no animator, nothing is registered, and the instance comes
                    // back only through ReleaseInstance.
                    if (result.AnimatorComponent!=null)
                    {
                        result.AnimatorComponent.EventHandlers += AnimatorComponent_EventHandlers;
                        // Dictionary.Add throws if this GameObject is already waiting.
                        waitingForClipEnd.Add(result.GameObject, result);
                    }
                    break;
                case ReleaseMode.AutoRemovedFromStage:
                    result.RemovedFromStage += Vfx_RemovedFromStage;
                    break;
            }
            
            // Subscribed on every call, whatever the mode, and removed again by the handler on the
            // first add.
            result.AddedToStage += Vfx_AddedToStage;
            
            return result;
        }

        private void Vfx_AddedToStage(object sender, EventArgs e)
        {
            var vfx = sender as VFX;
            // Unsubscribes first so that reparenting runs once per GetInstance call. It then
            // ensures the WorldDisplay has a root object for the stage's world and moves the
            // GameObject under it.
            vfx.AddedToStage -= Vfx_AddedToStage;
            var wd = vfx.Parent as WorldDisplay;
            wd.EnsureRootObject(vfx.Stage.World);
            vfx.GameObject.Parent = wd.RootObject;
        }

        private void Vfx_RemovedFromStage(object sender, EventArgs e)
        {
            var vfx = sender as VFX;
            vfx.RemovedFromStage -= Vfx_RemovedFromStage;
            ReleaseInstance(vfx);
        }
        
        private void AnimatorComponent_EventHandlers(object sender, AnimatorEventArgs e)
        {
            // Other animator events are ignored. Only the clip end returns the instance to its
            // pool.
            if (e.Name == "clipEnd")
            {
                VFX vfx = null;
                if (waitingForClipEnd.TryGetValue(sender as GameObject, out vfx))
                {
                    // Removes the entry before ReleaseInstance runs, so that its own Remove
                    // returns false and it skips the unsubscribe that follows here.
                    waitingForClipEnd.Remove(sender as GameObject);
                    ReleaseInstance(vfx);
                    vfx.AnimatorComponent.EventHandlers -= AnimatorComponent_EventHandlers;
                }
            }
        }
        
        /// <summary>
        /// Can be called more than once for the same instance. It unhooks clip-end tracking if
        /// present, adds the instance to its pool only once, and detaches the GameObject from its
        /// parent.
        /// </summary>
        public void ReleaseInstance(VFX vfx)
        {
            var pool = GetPool(vfx.Filename);
            if (vfx.GameObject != null && waitingForClipEnd.Remove(vfx.GameObject))
            {
                vfx.AnimatorComponent.EventHandlers -= AnimatorComponent_EventHandlers;
            }
            if (!pool.Contains(vfx))
            {
                pool.Add(vfx);
            }
            if (vfx.GameObject != null)
            {
                vfx.GameObject.Parent = null;
            }
        }
        
        public enum ReleaseMode
        {   
            /// <summary>
            /// Manual attaches no automatic hook, so the caller must call ReleaseInstance.
            /// </summary>
            Manual,
            AutoAtClipEnd,
            AutoRemovedFromStage
        }
    }
}
