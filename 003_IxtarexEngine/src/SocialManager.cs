/*
 * Creates a social object for each profile that loads on the server. It listens for the world's
 * profile-loaded event only between OnCreate and OnDestroy.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public class SocialManager : ManagerBase
    {

        public class SocialEventArgs : RoutedEventArgs
        {
            public readonly SocialComponent Social;
            public SocialEventArgs(SocialComponent socialComponent)
            {
                Social = socialComponent;
            }
        }

        private GameObject managerRoot;
        /// <summary>
        /// The root is looked up once: a child named "Social" is reused or else added, and the
        /// result is cached in managerRoot.
        /// </summary>
        protected override GameObject ManagerRoot => managerRoot ?? (managerRoot = GameObject.GetChildByName("Social") ?? GameObject.AddGameObject(null,"Social"));

        private async Task CreateSocial(Session session, CancellationToken ct)
        {
            await CreateUserObjectAsync(session, ct);
        }

        /// <summary>
        /// Returns true for every session here; subclasses may override it.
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
            World.RemoveHandler<ProfileComponent.ProfileEventArgs>(ProfileComponent.ProfileLoaded, ProfileLoaded);
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        private void ProfileLoaded(object sender, ProfileComponent.ProfileEventArgs e)
        {
            // Runs only on the server and is not awaited. Its cancellation comes from
            // World.LevelCancellationToken rather than from the profile's own token.
            if (this.World.IsServer())
                CreateSocial(e.Profile.Session, this.World.LevelCancellationToken).FireAndForgetTask();
        }

    }
}
