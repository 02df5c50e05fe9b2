namespace Ixtarex.Engine
{
    public class SocialBaseComponent : UserComponentBase
    {
        /// <summary>
        /// True only while a session is attached; the service calls below depend on it.
        /// </summary>
        public bool IsConnected => Session != null;

        /// <summary>
        /// This class declares no fast-access members, so its subclasses' unknown keys go on to
        /// the component's map.
        /// </summary>
        protected static int GetFastToken(Aspects.FastTokenKey fastTokenKey, int level) => GetComponentFastToken(fastTokenKey, level);

        protected override void OnCreate()
        {
            // Manager must be set before base.OnCreate runs, since the base creation works with
            // it.
            Manager = World.Social;
            base.OnCreate();
        }
    }
}
