namespace Ixtarex.Engine
{
    /// <summary>
    /// Base of the per-player clan components, registered with World.Clan.
    /// </summary>
    public class ClanBaseComponent : UserComponentBase
    {
        /// <summary>
        /// True only while a session is attached; the clan service calls depend on it.
        /// </summary>
        public bool IsConnected => Session != null;

        protected override void OnCreate()
        {
            // Manager must be set before base.OnCreate runs, since the base creation works with
            // it.
            Manager = World.Clan;
            base.OnCreate();
        }
    }
}
