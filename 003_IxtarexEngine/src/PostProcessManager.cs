using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class PostProcessManager : IDisposable
    {
        #region Public Members

        /// <summary>
        /// Gets or sets a value indicating if RenderTargets should be shared with the white gameswf.
        /// </summary>
        public bool ShareTargets { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if render targets should be generated with have a depth texture, in case ShareTargets is false;
        /// </summary>
        public bool HasDepthTexture { get; set; }

        public static float RenderTargetSizeScale { get; set; } = 1;
        public static int RenderTargetCount { get; set; } = 2;
        public static PixelFormat RenderTargetPixelFormat { get; set; } = PixelFormat.RGB16F;
        public static bool EnableDepthTextureUsage { get; set; } = true;
        public static AntialiasingSetting RenderTargetAntialiasingSetting { get; set; } = AntialiasingSetting.None;

        #endregion

        #region Internal Call Functions

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "PostProcessManager_PushRenderTarget_private")]
        private static extern void PostProcessManager_PushRenderTarget_private(IntPtr target);

        protected static void PushRenderTarget_private(IntPtr target)
        {
            PostProcessManager_PushRenderTarget_private(target);
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "PostProcessManager_ClearBuffers_private")]
        private static extern void PostProcessManager_ClearBuffers_private();

        protected static void ClearBuffers_private()
        {
            PostProcessManager_ClearBuffers_private();
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "PostProcessManager_PopRenderTarget_private")]
        private static extern void PostProcessManager_PopRenderTarget_private();

        protected static void PopRenderTarget_private()
        {
            PostProcessManager_PopRenderTarget_private();
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl, EntryPoint = "PostProcessManager_QueryFeature")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool PostProcessManager_QueryFeature(glitch.video.E_VIDEO_DRIVER_FEATURE feature);

        public static bool QueryFeature(glitch.video.E_VIDEO_DRIVER_FEATURE feature)
        {
            return PostProcessManager_QueryFeature(feature);
        }

        float lastRenderTargetScale = 1f;
        #endregion

        Queue<Tuple<int, IPostProcess>> processQueue = new Queue<Tuple<int, IPostProcess>>();

        /// <summary>
        /// Initializes a new instance of the PostProcessManager class.
        /// Hooks the BeginRenderLayer and EndRenderLayer events.
        /// </summary>
        public PostProcessManager()
        {
            // Targets are shared with the menu renderer only when this is set after construction.
            ShareTargets = false;
            // Picks up the static setting as it stands now; later changes to
            // EnableDepthTextureUsage do not reach this instance.
            HasDepthTexture = EnableDepthTextureUsage;

            World.OnBeginRenderLayer += World_OnBeginRenderLayer;
            World.OnEndRenderLayer += World_OnEndRenderLayer;

            MenuManager.AfterRender += MenuManager_AfterRender;
            MenuManager.BeforeRender += MenuManager_BeforeRender;
        }

        private void MenuManager_BeforeRender()
        {
        }

        private void MenuManager_AfterRender()
        {
            // After a menu render the shared targets may need resizing, which also passes new
            // handles to the menu renderer.
            if (ShareTargets)
            {
                ValidateTargets();
            }
        }

        /// <summary>
        /// Pulls the RenderTarget handles from the current array and passes them to GameSwf
        /// </summary>
        private void ResetGameSwfTargets()
        {
            if (ShareTargets)
            {
                // The menu renderer only gets targets when the pixel format has an alpha channel.
                if (!Texture.HasAlpha(RenderTargetPixelFormat)) return;

                int w, h;
                GetDimensions(out w, out h);

                // Needs at least one target; with a single target the second handle is passed as
                // zero.
                if (targets.Count >= 2)
                {
                    MenuManager.InitTargets(targets[0].Handle, targets[1].Handle);
                }
                else
                {
                    MenuManager.InitTargets(targets[0].Handle, IntPtr.Zero);
                }
            }
        }

        private void GetDimensions(out int targetWidth, out int targetHeight)
        {
            var screenTarget = RenderTarget.ScreenRenderTarget;

            // Scaling is rounded down and then held at 1 or more. With a 1920x1080 screen and
            // scale 0.5 this gives 960x540; with scale 0.0001 it gives 1x1 instead of 0x0.
            if(RenderTargetSizeScale != 1)
            {
                targetWidth = (int)((float)screenTarget.Width * RenderTargetSizeScale);
                targetHeight = (int)((float)screenTarget.Height * RenderTargetSizeScale);

                targetWidth = targetWidth == 0 ? 1 : targetWidth;
                targetHeight = targetHeight == 0 ? 1 : targetHeight;
            }
            else
            {
                targetWidth = screenTarget.Width;
                targetHeight = screenTarget.Height;
            }
        }

        /// <summary>
        /// Returns either the defined layer, its index, or int.MaxValue
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        private int GetProcesLayer(IPostProcess process)
        {
            // Processes with no layer, or with a name that does not parse as a RenderLayer, sort
            // last and run only at EndPostProcess.
            if (string.IsNullOrEmpty(process.RenderLayer))
                return int.MaxValue;

            Ixtarex.Engine.World.RenderLayer layer;
            if (!Enum.TryParse(process.RenderLayer, out layer))
                return int.MaxValue;

            return layer.ToInt();
        }

        /// <summary>
        /// Called when the engine is ready to start post processing.
        /// Setups the processQueue and initializes the render targets.
        /// </summary>
        public void BeginPostProcess()
        {
            List<IPostProcess> filtered = new List<IPostProcess>();

            // Prepare the queue
            processQueue.Clear();

            // OrderBy is stable, so processes on the same layer keep the order in which they are
            // enumerated.
            var activeProcesses = GameApplication.Instance.World
                .EnumerateActiveComponents<IPostProcess>()
                .Where(p => p.PostProcessEnabled)
                .OrderBy(GetProcesLayer);

            filtered.AddRange(activeProcesses);

            // The deferred renderer is looked up before the check below, so it reflects this frame;
            // BeginDeferred and EndDeferred use it during this frame.
            deferredComponent = GameApplication.Instance.World.EnumerateActiveComponents<IDeferredRenderer>().FirstOrDefault();

            if(deferredComponent != null && filtered.Count == 0)
            {
                // If we are using deferred, then we need at least one post process
                // so that the screen target is properly resolved, and not the back buffer.
                // A component is built for an owner: the pass-through has the world's root,
                // without being one of its components.
                filtered.Add(passThrough ?? (passThrough = (PassThroughPostProcess)ComponentAssemblies.CreateInstance(
                    GameApplication.Instance.World.Root, typeof(PassThroughPostProcess), false, new object[0])));
            }

            // Creates at least RenderTargetCount targets, and more when a process needs more
            // passes, so each pass can move on to a new target.
            targetsCount = RenderTargetCount;

            foreach (var p in filtered)
            {
                targetsCount = Math.Max(targetsCount, p.PostProcessPassCount);
                processQueue.Enqueue(Tuple.Create<int, IPostProcess>(GetProcesLayer(p), p));
            }

            hasActiveProcess = filtered.Count > 0;
            
            // Only records the scale while no process is active; the stored value is not read
            // anywhere else in this class.
            if(!hasActiveProcess && RenderTargetSizeScale != 1f && RenderTargetSizeScale != lastRenderTargetScale)
            {
                lastRenderTargetScale = RenderTargetSizeScale;
            }

            if (hasActiveProcess)
            {
                PrepareTargets();
            }

            // Layer events are ignored until the first BeginPostProcess, and EndPostProcess throws
            // before it.
            began = true;
        }

        /// <summary>
        /// Called when a renderlayer begins.
        /// If the renderlayer comes after any pending processes, then those processes are applied.
        /// </summary>
        /// <param name="renderLayer">Render Layer</param>
        private void World_OnBeginRenderLayer(int renderLayer)
        {
            if (!began)
                return;

            // The deferred layer renders into its own G-buffer instead of running queued
            // processes.
            if (renderLayer == World.RenderLayer.Deferred.ToInt())
            {
                BeginDeferred();
            }
            else
            {
                BeginLayer(renderLayer);
            }
        }

        private void World_OnEndRenderLayer(int renderLayer)
        {
            if (!began)
                return;

            if (renderLayer == World.RenderLayer.Deferred.ToInt())
            {
                EndDeferred();
            }
        }

        private void BeginDeferred()
        {
            int w, h;
            GetDimensions(out w, out h);

            // Shares depth with the main target, so the deferred pass depth-tests against geometry
            // drawn earlier.
            deferredTarget = RenderTarget.GetPooledTarget(w, h, deferredComponent.Formats, DepthFormat.None, RenderTargetOptions.None);
            deferredTarget.ShareDepthFrom(mainTarget);

            // Replaces the target currently on top of the native stack with the deferred target,
            // then clears it.
            PopRenderTarget_private();
            PushRenderTarget_private(deferredTarget.Handle);
            ClearBuffers_private();
        }

        private void EndDeferred()
        {
            // Pops the deferred target before the compositor writes the lit result into
            // mainTarget; depth sharing is removed before the target goes back to the pool.
            PopRenderTarget_private();
            deferredComponent.Compositor.PostProcess(deferredTarget, mainTarget, GameApplication.Instance.World.RenderInfo, 0);
            deferredTarget.ShareDepthFrom(null);
            RenderTarget.ReleasePooledTarget(deferredTarget);
            PushRenderTarget_private(mainTarget.Handle);
        }

        private void BeginLayer(int renderLayer)
        {
            // Processes on a layer below the one about to start run first, so the new layer is
            // drawn on top of their output.
            if (processQueue.Count > 0 && processQueue.Peek().Item1 < renderLayer)
            {
                PopRenderTarget_private();
                ApplyLayerProcesses(renderLayer - 1);

                // After the last process the output is the screen target, whose handle may be
                // zero; in that case nothing is pushed.
                if(mainTarget.Handle != IntPtr.Zero)
                    PushRenderTarget_private(mainTarget.Handle);
            }
        }

        private void EndLayer(string layer)
        {
        }

        private void ValidateTargets()
        {
            int w, h;
            GetDimensions(out w, out h);

            // When the count changes, existing targets are kept by index and only the surplus ones
            // are disposed.
            if (targets == null || targets.Count != targetsCount)
            {
                var old = targets;
                targets = Enumerable.Repeat<RenderTarget>(null, targetsCount).ToList();

                if (old != null)
                {
                    for (int i = GameMath.Min(old.Count, targets.Count) - 1; i >= 0; i--)
                    {
                        targets[i] = old[i];
                    }

                    if (old.Count > targets.Count)
                        for (int i = targets.Count; i < old.Count; i++)
                            old[i]?.Dispose();
                }
            }

            bool resetGameSwfTargets = false;

            for (int i = 0; i < targets.Count; i++)
            {
                // Only missing targets or ones with the wrong size are rebuilt; any rebuild means
                // the menu renderer must get new handles.
                if (targets[i] == null || targets[i].Width != w || targets[i].Height != h)
                {
                    resetGameSwfTargets = true;
                    targets[i]?.Dispose();
                    // Only target 0 has a depth buffer; the other targets share it, and a depth
                    // texture is requested only when HasDepthTexture is set.
                    targets[i] = new RenderTarget(w, h, RenderTargetPixelFormat, (i == 0) ? DepthFormat.Depth24 : DepthFormat.None, (i == 0 && HasDepthTexture) ? RenderTargetOptions.UseDepth : RenderTargetOptions.None);

                    if (i != 0)
                    {
                        targets[i].ShareDepthFrom(targets[0]);
                    }
                    else if (RenderTargetAntialiasingSetting != AntialiasingSetting.None)
                    {
                        antialiasedTarget?.Dispose();
                        // The antialiased target is created from target 0, so it is rebuilt each
                        // time target 0 is.
                        antialiasedTarget = new RenderTarget(targets.First(), RenderTargetAntialiasingSetting);
                        antialiasedTarget.SetFullViewport();
                    }

                    targets[i].SetFullViewport();
                }
            }

            if (resetGameSwfTargets)
                ResetGameSwfTargets();
        }

        RenderTarget antialiasedTarget;
        int targetsCount;
        bool began;
        RenderTarget mainTarget;
        List<RenderTarget> targets;
        bool hasActiveProcess;
        static int updtCount = 0;
        RenderTarget deferredTarget;
        IDeferredRenderer deferredComponent;
        PassThroughPostProcess passThrough;

        private void PrepareTargets()
        {
            ValidateTargets();

            mainTarget = targets.First();

            // Draws go to the antialiased target when there is one; mainTarget is still target 0
            // in either case.
            PushRenderTarget_private(antialiasedTarget != null ? antialiasedTarget.Handle : mainTarget.Handle);
        }


        /// <summary>
        /// Called when the engine finishes rendering.
        /// Applies all pending processes.
        /// </summary>
        public void EndPostProcess()
        {
            // This never resets began, so a later EndPostProcess is not rejected even without a
            // new BeginPostProcess.
            if (!began)
                throw new Exception("Invalid PostProcess state. EndPostProcess() called without BeginPostProcess().");

            if (processQueue.Count > 0)
            {
                PopRenderTarget_private();
                ApplyLayerProcesses(int.MaxValue);
            }
        }

        /// <summary>
        /// Called when BeginPostProcess is called or a new layer is about to be rendered.
        /// If there are pending Post Process calls, those are applied to the current RenderTarget.
        /// The resulting RenderTarget is set as the current RenderTarget. 
        /// </summary>
        /// <param name="layer"></param>
        private void ApplyLayerProcesses(int layer)
        {
            RenderTarget source = null;
            RenderTarget target = mainTarget;

            // Runs every queued process whose layer is at or below the given one, in ascending
            // layer order. Each pass reads from the previous output and writes to the next target
            // in the ring.
            while (processQueue.Count > 0 && processQueue.Peek().Item1 <= layer)
            {
                var process = processQueue.Dequeue().Item2;

                for (int i = 0; i < process.PostProcessPassCount; i++)
                {
                    source = target;
                    target = GetNextTarget(target);

                    // The last pass of the last queued process writes straight to the screen
                    // target.
                    if (processQueue.Count == 0 && i == process.PostProcessPassCount - 1)
                        target = RenderTarget.ScreenRenderTarget;

                    process.PostProcess(source, target, GameApplication.Instance.World.RenderInfo, i);
                }
            }

            // The next layer continues from the last output, which may be the screen target.
            mainTarget = target;
        }

        /// <summary>
        /// Gets the next target, purely for rendering purposes.
        /// </summary>
        /// <param name="target">Current target.</param>
        /// <returns>Next target to render to.</returns>
        private RenderTarget GetNextTarget(RenderTarget target)
        {
            // If target is not in the pool, such as the screen target, IndexOf returns -1 and this
            // yields index 0.
            int i = targets.IndexOf(target);

            i++;
            // Wraps around the pool. With 2 targets the passes alternate 0 to 1 to 0 and so on.
            if (i >= targets.Count)
                i = 0;

            return targets[i];
        }

        /// <summary>
        /// Releases RenderTarget resources and unhooks from World events.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribes from the World and MenuManager events.
            World.OnBeginRenderLayer -= World_OnBeginRenderLayer;
            World.OnEndRenderLayer -= World_OnEndRenderLayer;

            MenuManager.AfterRender -= MenuManager_AfterRender;
            MenuManager.BeforeRender -= MenuManager_BeforeRender;

            if (targets != null)
                foreach (var t in targets)
                    t?.Dispose();

            antialiasedTarget?.Dispose();
            antialiasedTarget = null;
            passThrough?.Dispose();
        }
    }
}
