/*
 * Keeps the server's list of per-player CRM components and runs their queued pointcuts. When a
 * profile finishes loading on the server, ProfileLoaded starts creating that session's CRM object
 * without waiting for it. OnCRMCreated adds a component to the list and raises CRMLoaded;
 * OnCRMUnloaded removes it and raises CRMUnloaded. Pointcut queues a trigger on one player's
 * component, and each constant update asks every listed component to try its pending pointcuts.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Owner of the per-player CRM objects. The server creates them when a profile finishes
    /// loading; pointcuts are queued on the player's CRMComponent and tried on every tick.
    /// </summary>
    public class CrmManager : ManagerBase
    {
        public class CRMEventArgs : RoutedEventArgs
        {
            public readonly CRMComponent Crm;
            public CRMEventArgs(CRMComponent crm)
            {
                Crm = crm;
            }
        }

        public static readonly RoutedEvent<CRMEventArgs> CRMLoaded = new RoutedEvent<CRMEventArgs>(RoutingStrategy.Bubble);

        public static readonly RoutedEvent<CRMEventArgs> CRMUnloaded = new RoutedEvent<CRMEventArgs>(RoutingStrategy.Bubble);

        private readonly List<CRMComponent> crms = new List<CRMComponent>();

        private GameObject managerRoot;
        /// <summary>
        /// The "CRM" child is found or added on first read and cached for later reads.
        /// </summary>
        protected override GameObject ManagerRoot => managerRoot ?? (managerRoot = GameObject.GetChildByName("CRM") ?? GameObject.AddGameObject(null, "CRM"));

        /// <summary>
        /// Overridable filter; this base creates a CRM for every session.
        /// </summary>
        protected virtual bool NeedsCrmForSession(Session session)
        {
            return true;
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            World.AddHandler<ProfileComponent.ProfileEventArgs>(ProfileComponent.ProfileLoaded, ProfileLoaded);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Removed on destroy so a destroyed manager no longer reacts to profile loads.
            World.RemoveHandler<ProfileComponent.ProfileEventArgs>(ProfileComponent.ProfileLoaded, ProfileLoaded);
        }

        private async Task CreateCrm(Session session, CancellationToken ct)
        {
            await CreateUserObjectAsync(session, ct);
        }

        private void ProfileLoaded(object sender, ProfileComponent.ProfileEventArgs e)
        {
            // The creation task is not awaited and takes the profile's cancellation token.
            if (this.World.IsServer() && NeedsCrmForSession(e.Profile.Session))
                CreateCrm(e.Profile.Session, e.Profile.CancellationToken).FireAndForgetTask();
        }

        public void OnCRMCreated(CRMComponent crm)
        {
            crms.Add(crm);
            World.RaiseEvent(CRMLoaded, new CRMEventArgs(crm));
        }

        public void OnCRMUnloaded(CRMComponent crm)
        {
            crms.Remove(crm);
            World.RaiseEvent(CRMUnloaded, new CRMEventArgs(crm));
        }

        /// <summary>
        /// Queues the trigger on the CRM of the player fedId; it fires from a later tick once its
        /// delay has run down.
        /// </summary>
        public void Pointcut(PointCutTrigger trigger, Credential fedId)
        {
            // Nothing is queued when the player has no CRMComponent.
            GetUserComponent<CRMComponent>(fedId)?.TriggerPointCut(trigger);
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            // Loops over a copy, so OnCRMCreated or OnCRMUnloaded running during a trigger does
            // not change the list being enumerated.
            foreach (var crm in crms.ToArray())
            {
                crm.TryTriggerPendingPointcuts();
            }
        }
    }
}
