/*
 * Creates a clan object for each profile that loads on the server, and asks the world to
 * synchronize whenever either of its two caches reports a change. OnCreate registers three
 * handlers and OnDestroy removes the same three, so the manager listens only between those two
 * calls.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;
using Ixtarex.OnlinePlatform;
using Ixtarex.Aspects;
using Ixtarex.Util;
using Newtonsoft.Json;

namespace Ixtarex.Engine
{
    public class ClanManager : ManagerBase
    {

        /// <summary>
        /// Carries the clan component that a routed event refers to. The field is readonly and is
        /// set once by the constructor.
        /// </summary>
        public class ClanEventArgs : RoutedEventArgs
        {
            public readonly ClanComponent Clan;
            public ClanEventArgs(ClanComponent clanComponent)
            {
                Clan = clanComponent;
            }
        }

        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public ClanCache Cache { get; private set; } = new ClanCache();

        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public SearchClanCache SearchCache { get; private set; } = new SearchClanCache();

        private GameObject managerRoot;
        protected override GameObject ManagerRoot
        {
            // The root is resolved once: an existing child named "Clan" is reused, otherwise one
            // is added. The result is kept in managerRoot, so later reads skip the lookup.
            get { return managerRoot ?? (managerRoot = GameObject.GetChildByName("Clan") ?? GameObject.AddGameObject(null, "Clan")); }
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            World.AddHandler<ProfileComponent.ProfileEventArgs>(ProfileComponent.ProfileLoaded, ProfileLoaded);
            Cache.CacheChanged += CacheChanged;
            SearchCache.CacheChanged += CacheChanged;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            World.RemoveHandler<ProfileComponent.ProfileEventArgs>(ProfileComponent.ProfileLoaded, ProfileLoaded);
            Cache.CacheChanged -= CacheChanged;
            SearchCache.CacheChanged -= CacheChanged;
        }

        private async Task CreateClan(Session session, CancellationToken ct)
        {
            var clan = await CreateUserObjectAsync(session, ct);
        }

        private void ProfileLoaded(object sender, ProfileComponent.ProfileEventArgs e)
        {
            // Clan creation runs only on the server and is not awaited, so ProfileLoaded returns
            // before the clan exists. It uses the profile's own cancellation token.
            if (this.World.IsServer())
                CreateClan(e.Profile.Session, e.Profile.CancellationToken).FireAndForgetTask();
        }

        private void CacheChanged(object sender, System.EventArgs e)
        {
            World.Synchronization.RequestSynchronization();
        }
    }
}
