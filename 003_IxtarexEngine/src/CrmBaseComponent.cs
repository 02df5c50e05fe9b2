namespace Ixtarex.Engine
{
    /// <summary>
    /// Base of the per-player CRM components (CRM, ads, store, pop-ups, timed events), registered
    /// with World.CRM.
    /// </summary>
    public class CrmBaseComponent : UserComponentBase
    {
        protected override void OnCreate()
        {
            // Manager must be set before base.OnCreate runs, since the base creation works with
            // it.
            Manager = World.CRM;
            base.OnCreate();
        }
    }
}
