/*
 * Wraps a native animation culler object, which is created when the component is constructed. The
 * culler is started with the owning game object's native pointer in OnStart and stopped in OnStop,
 * but only while the static flag is set. The component subscribes to DataChanged when constructed
 * and unsubscribes when its Disposing event fires.
 */
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    [KeepInHeadlessMode( false )]
    [Component( "Animation/AnimationCullerComponent" )]
    public partial class AnimationCullerComponent : Component
    {
        /// <summary>
        /// Read at each start and stop, so clearing it after OnStart also skips the matching native
        /// stop.
        /// </summary>
        public static bool AnimationCullerEnabled = true;
        public static bool AnimationCullerLowEndDevice = false;

        private bool autoDestroy = true;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public AnimationCullerComponent()
        {
            // Must run before OnStart, because Start_private throws once the native handle is
            // zero.
            ConstructNative();
            GameApplication.Instance.DataChanged += Game_DataChanged;
            Disposing += AnimatorComponent_Disposing;
        }

        public void AnimatorComponent_Disposing()
        {
            // Disposing is raised before CloseHandle, so the native stop still gets a live handle.
            OnStop();
            GameApplication.Instance.DataChanged -= Game_DataChanged;
        }

        /// <inheritdoc/>
        public override void OnStart()
        {

            if (AnimationCullerEnabled)
            {

                // The native culler is bound to the owner's native object, not to this component.
                Start_private( ( GameObject as INativeReference ).Self );
            }
        }

        /// <inheritdoc/>
        public override void OnStop()
        {

            if (AnimationCullerEnabled)
            {

                Stop_private();
            }
        }

        private void Game_DataChanged(object sender, GameApplication.DataChangedEventArgs e)
        {

        }
    }
}
