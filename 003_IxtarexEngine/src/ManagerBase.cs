/*
 * Creates one child object per user under ManagerRoot, named by the session's FedId and built from
 * UserObjectTemplate. It lets callers await a user's component before that component exists. For
 * each credential it maps component types to TaskCompletionSources: a request creates or reuses a
 * pending source, RegisterComponent completes the matching sources, UnregisterComponent drops
 * completed entries for the removed component, and OnDestroy cancels every entry still pending.
 * OnCreate raises ManagerCreated in the world, which GetManagerAsync listens for when no global
 * instance exists yet.
 */
using Ixtarex.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Ixtarex.Logs;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	public class ManagerBase : Component
	{
		/// <summary>
		/// The outer map is concurrent per credential; each inner Dictionary is plain and is only
		/// touched while locked on itself.
		/// </summary>
		private ConcurrentDictionary<Credential, Dictionary<Type, TaskCompletionSource<UserComponentBase>>> readyComponents = new ConcurrentDictionary<Credential, Dictionary<Type, TaskCompletionSource<UserComponentBase>>>();

		public class ManagerEventArgs : RoutedEventArgs
		{
			public readonly ManagerBase Manager;

			public ManagerEventArgs(ManagerBase manager)
			{
				Manager = manager;
			}
		}

		public static readonly RoutedEvent<ManagerEventArgs> ManagerCreated = new RoutedEvent<ManagerEventArgs>(RoutingStrategy.Tunnel);

		/// <summary>
		/// Returns the global component if present, otherwise waits for a ManagerCreated event in
		/// the world that brings a T.
		/// </summary>
		public static async Task<T> GetManagerAsync<T> (World world, CancellationToken ct) where T : Component
		{
			var manager = world.GetGlobalComponent<T>();

			if (manager == null)
			{
				var tcs = new TaskCompletionSource<T>();
				RoutedEventHandler<ManagerEventArgs> ManagerCreatedHandler = null;
				// Cancellation makes the await throw; in every case, the finally removes the
				// handler and disposing the registration ends the cancel callback.
				using (ct.Register(() => tcs.TrySetCanceled()))
				{
					try
					{
						// If the created manager is not a T, the wait continues for a later one.
						ManagerCreatedHandler = (sender, args) =>
						{
							var created = args.Manager as T;
							if (created != null)
								tcs.TrySetResult(created);
						};

						world.AddHandler(ManagerCreated, ManagerCreatedHandler);

						return await tcs.Task;
					}
					finally
					{
						world.RemoveHandler(ManagerCreated, ManagerCreatedHandler);
					}
				}
			}

			return manager;
		}

		#region Properties

		protected virtual GameObject ManagerRoot { get { return this.GameObject; } }

		[FileNameAttribute("All", "*.tx")]
		public string UserObjectTemplate { get; set; }

		#endregion

		#region Event Handlers

		#endregion

		#region Managing User Objects

		protected GameObject CreateUserObject(Session session)
		{
			if (session == null)
				return null;

			var b = ManagerRoot;
			// An existing child with the session's name is returned as is, without loading the
			// template again.
			var userObject = b.GetChildByName(session.FedId, false);

			if (userObject == null)
			{
				// SuspendCreate delays creation so that every UserComponentBase has its Session
				// before FinishCreate runs.
				userObject = b.AddGameObjectFromFile(UserObjectTemplate, session.FedId, null, null, CreateOptions.SuspendCreate);

				userObject.AllComponents.OfType<UserComponentBase>().ForEach(x => x.Session = session);

				userObject.FinishCreate();
			}

			return userObject;
		}

		protected async Task<GameObject> CreateUserObjectAsync(Session session, CancellationToken ct)
		{
			if (session == null)
				return null;

			var b = ManagerRoot;
			var userObject = b.GetChildByName(session.FedId, false);

			if (userObject == null)
			{

				userObject = await b.AddGameObjectFromFileAsync(UserObjectTemplate, session.FedId, null, null, CreateOptions.SuspendCreate, ct);

				// The object is already added under the root at this point, so it is finished
				// before cancellation is observed.
				userObject.AllComponents.OfType<UserComponentBase>().ForEach(x => x.Session = session);

				userObject.FinishCreate();

				ct.ThrowIfCancellationRequested();
			}
			return userObject;
		}

		/// <summary>
		/// On a server slave, a user object the server made under this manager arrives by its path
		/// with its synced members: it is made here too, from the same template and under the same name.
		/// </summary>
		internal GameObject CreateSyncedUserObject(string path)
		{
			if (UserObjectTemplate == null || !path.StartsWith(GameObject.Path + "/"))
				return null;

			var b = ManagerRoot;
			if (!path.StartsWith(b.Path + "/"))
				return null;

			// The name is the first path segment below the root: root "/w/m" and path
			// "/w/m/u1/body" give "u1".
			var name = path.Substring(b.Path.Length + 1).Split('/')[0];
			return b.GetChildByName(name, false) ?? b.AddGameObjectFromFile(UserObjectTemplate, name);
		}

		#endregion

		#region Managing

		Dictionary<Type, TaskCompletionSource<UserComponentBase>> GetComponentsTaskCompletionSource(Credential fedId)
		{
			return readyComponents.GetOrAdd(fedId, (x) => new Dictionary<Type, TaskCompletionSource<UserComponentBase>>());
		}

		TaskCompletionSource<UserComponentBase> GetComponentTaskCompletionSource(Credential fedId, Type componentType)
		{
			var components = GetComponentsTaskCompletionSource(fedId);

			lock (components)
			{
				// The match takes an entry whose key is the requested type or derives from it, so
				// asking for a base type reuses an entry stored under a derived type.
				var tcs = components.FirstOrDefault(x => componentType.IsAssignableFrom(x.Key)).Value;

				if (tcs == null)
				{
					tcs = new TaskCompletionSource<UserComponentBase>();

					components.Add(componentType, tcs);
				}

				return tcs;
			}
		}

		internal virtual void RegisterComponent(UserComponentBase component)
		{
			var components = GetComponentsTaskCompletionSource(component.FedId);

			lock (components)
			{
				//can be more than one registered component, if there are awaiters
				List<KeyValuePair<Type, TaskCompletionSource<UserComponentBase>>> es = 
					components.Where(x => x.Key.IsAssignableFrom(component.GetType())).ToList();
				if (es.Any())
				{
					es.ForEach(x => x.Value.TrySetResult(component));
				}

				//can be only one registered component, 
				var componentType = component.GetType();
				// An exact-type entry is added only if no key is this type or derived from it. For
				// example, registering PlayerComponent while a UserComponentBase request waits
				// completes that request above, then adds a completed PlayerComponent entry.
				var tcs = components.FirstOrDefault(x => componentType.IsAssignableFrom (x.Key)).Value;
				if (tcs == null)
				{
					tcs = new TaskCompletionSource<UserComponentBase>();

					components.Add(componentType, tcs);

					tcs.TrySetResult(component);
				}
			}
		}

		internal virtual void UnregisterComponent(UserComponentBase component)
		{
			var components = GetComponentsTaskCompletionSource(component.FedId);

			lock (components)
			{
				//ToList because we want to modify an collection that we iterate through

				components.Where(x => x.Value.Task.Status == TaskStatus.RanToCompletion && x.Value.Task.Result == component)
					.ToList().ForEach(x => { components.Remove(x.Key); });
			}
		}

		#endregion

		#region GameObject Events

		protected override void OnCreate()
		{
			// Raised before base.OnCreate, so callers waiting in GetManagerAsync receive this
			// manager during its creation.
			this.World.RaiseEvent(ManagerCreated, new ManagerEventArgs(this));

			base.OnCreate();
		}

		protected override void OnDestroy()
		{
			readyComponents.ForEach(components =>
			{
				// TrySetCanceled affects only sources still pending; awaiters get a cancellation
				// and completed entries keep their result.
				components.Value.ForEach(x => x.Value.TrySetCanceled());
			});
		}

		#endregion

		#region Interface

		#region Getting User Objects

		protected GameObject GetUserGameObject(Credential fedId)
		{
			// An invalid credential throws, while any exception from resolving it or from the
			// lookup is swallowed and yields null.
			if (!fedId.IsValid) throw new ArgumentException(string.Format("credential {0} is not a valid credential", fedId));

			try
			{
				Credential x_fedId = fedId.ResolveFedId(this.World);

				return ManagerRoot.GetChildByName(x_fedId);
			}
			catch (Exception)
			{
			}

			return null;
		}

		#endregion

		public async Task<T> GetUserComponentAsync<T>(CancellationToken ct) where T : class
		{
			return await GetUserComponentAsync<T>(Credential.Me, ct);
		}

		public async Task<T> GetUserComponentAsync<T>(Credential fedId, CancellationToken ct) where T : class
		{
			var x_fedId = await fedId.ResolveFedIdAsync(this.World, ct);

			ct.ThrowIfCancellationRequested();

			// All callers for the same credential and type share one source; the as cast yields
			// null if the stored component is not a T.
			return await GetComponentTaskCompletionSource(x_fedId, typeof(T)).Task.WithCancellation(false, ct) as T;
		}
		public T GetUserComponent<T>() where T : class
		{
			return GetUserComponent<T>(Credential.Me);
		}
		public T GetUserComponent<T>(Credential fedId) where T : class
		{
			var x_fedId = fedId.ResolveFedId(this.World);

			if (!x_fedId.IsValid) throw new ArgumentException(string.Format("credential {0} is not a valid credential", x_fedId));

			var tcs = GetComponentTaskCompletionSource(x_fedId, typeof(T));

			// This never waits, but looking up the source adds a pending entry if none existed,
			// which a later RegisterComponent completes.
			if (!tcs.Task.IsCompleted)
				return null;

			return tcs.Task.Result as T;
		}

		#endregion
	}
}
