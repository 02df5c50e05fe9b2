/*
 * Drives a per-user component from creation to registration with its Manager. The constructor
 * subscribes a handler to the component's own property changes, and OnCreate gives client,
 * non-slave worlds the anonymous credential before trying to initialize at once. A later FedId
 * change defers initialization through InitializeInNextUpdate, while a Session change copies the
 * session's FedId silently. Initialization runs Init, then InitAsync, whose default registers the
 * component and marks it initialized; OnDestroy reverses this and detaches the handler.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex;
using Ixtarex.OnlinePlatform;
using Ixtarex.Aspects;
using g = Ixtarex;
using Ixtarex.Templates;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    // Base abstract class for GameObject component handling per user state and interactions.
    public abstract class UserComponentBase : Component
    {
        [TemplateIgnore(true)]
        public bool IsInitialized
        {
            get { return isInitialized; }
            set { this.NotifySet(ref isInitialized, value, "IsInitialized"); }
        }

        private bool isInitialized = false;

        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        [TemplateIgnore(true)]
        public Credential FedId
        {
            get { return fedId; }
            private set 
            {
                this.NotifySet(ref fedId, value, "FedId"); 
            }
        }
        private Credential fedId;

        [TemplateIgnore(true)]
        public Session Session
        {
            get { return session; }
            set { this.NotifySet(ref session, value, "Session"); }
        }
        private Session session;

        [TemplateIgnore(true)]
        public ManagerBase Manager { get; set; }

        public event EventHandler Initialized;
        public event EventHandler Uninitialized;

        public UserComponentBase()
        {
            this.PropertyChanged += UserComponentBase_PropertyChanged;
        }

        protected virtual void Init()
        {
        }

        /// <summary>
        /// Overrides that skip base.InitAsync must call RegisterComponent themselves, or
        /// IsInitialized stays false and Initialized never fires.
        /// </summary>
        protected virtual Task InitAsync(CancellationToken ct)
        {
            RegisterComponent();
            return Task.FromResult<object>(null);
        }

        public void RegisterComponent()
        {
            // Registration is skipped when Manager is null, but the component still counts as
            // initialized.
            Manager?.RegisterComponent(this);
            OnInitialized();
        }

        public void UnregisterComponent()
        {
            Manager?.UnregisterComponent(this);
            OnUninitialized();
        }

        protected override void OnCreate()
        {
            // On servers and server slaves FedId is left as it is, so initialization here depends
            // on a FedId set earlier.
            if (!SceneExtentions.IsServer(World) && !World.Synchronization.IsServerSlave)
            {
                FedId = World.Authentication.AnonymousCredential;
            }

            Initialize();

            base.OnCreate();
        }

        private async Task InitializeInNextUpdate()
        {
            // Yields so the rest runs in a later continuation rather than inside the
            // property-change handler; a cancelled token then stops initialization.
            await Task.Yield();

            CancellationToken.ThrowIfCancellationRequested();

            Initialize();
        }

        private void Initialize()
        {
            // The IsInitialized guard blocks repeats only after registration has marked the
            // component initialized; an invalid FedId leaves it waiting for a later change.
            if (FedId.IsValid && !IsInitialized)
            {
                Init();

                // Not awaited, so Initialize returns before any asynchronous work in an override
                // finishes.
                InitAsync(CancellationToken).FireAndForgetTask();
            }
        }

        protected override void OnDestroy()
        {
            // Runs even if the component never initialized, so Uninitialized is raised regardless.
            UnregisterComponent();
            this.PropertyChanged -= UserComponentBase_PropertyChanged;
            base.OnDestroy();
        }

        protected void OnInitialized()
        {
            this.IsInitialized = true;
            Initialized?.Invoke(this, EventArgs.Empty);
        }

        protected void OnUninitialized()
        {
            this.IsInitialized = false;
            Uninitialized?.Invoke(this, EventArgs.Empty);
        }

        private void UserComponentBase_PropertyChanged(Component sender, string propertyName)
        {
            if (propertyName == "Session")
            {
                // Assigns the field directly, so no FedId change notification fires and the FedId
                // branch below is not re-entered. Nothing is copied while Session is null.
                if (Session != null)
                {
                    fedId = Session.FedId;
                }
            }
            else if (propertyName == "FedId")
            {
                // Credentials are compared by their string forms; a null Session compares against
                // null.
                string sessionFedId = Session != null ? (string)Session.FedId : null;
                // Both branches require a non-server world: either the FedId differs from the
                // session's, or this world is not a server slave.
                if (((string)FedId != sessionFedId && !SceneExtentions.IsServer(World)) ||
                    (!SceneExtentions.IsServer(World) && !World.Synchronization.IsServerSlave))
                {
                    // If we're on the world's local player account...
                    if ((string)World.Authentication.FedId == (string)FedId)
                    {
                        // Update the session reference
                        session = World.Authentication.Session;
                    }

                    InitializeInNextUpdate().FireAndForgetTask();
                }
            }
        }

        public bool BelongsToLocalPlayer
        {
            get 
            {
                // Client on the local account, or client that is not a server slave
                return (!SceneExtentions.IsServer(World) && (string)FedId == (string)World.Authentication.FedId) || (!SceneExtentions.IsServer(World) && !World.Synchronization.IsServerSlave);
            }
        }
    }
}
