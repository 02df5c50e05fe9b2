namespace Ixtarex.Engine
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Ixtarex.Templates;
	using Ixtarex.Util;
	
	/// <summary>
	/// Manages a pool of cloned game objects from an object template. The pool can grow up to a maximum number of objects. To prevent or resolve load time spikes, objects can be pre-instantiated and pre-loaded.
	/// </summary>
	/// <remarks>A game object pool and the associated game objects become invalid when the parent game world exits for which it was created.</remarks>
	public class GameObjectPool : IDisposable
	{
		/// <summary>
		/// Wraps one pooled game object as a task, so creation can be synchronous or asynchronous
		/// and the object is fetched through GameObject once ready.
		/// </summary>
		private class PooledGameObject : IDisposable
		{
			private const int MaxConcurrentCreateAsync = 8;
			/// <summary>
			/// Shared across all pools: at most 8 asynchronous creations run at once, with the rest
			/// waiting at WaitAsync.
			/// </summary>
			private static SemaphoreSlim concurrentCreateAsyncs = new SemaphoreSlim(MaxConcurrentCreateAsync, MaxConcurrentCreateAsync);

			private World world;
			private TObject template;
			private CancellationTokenSource cancellation;

			public PooledGameObject(World world, TObject template, bool asynchronous)
			{
				this.world = world;
				this.template = template;
				
				Create(asynchronous);
			}

			private void Create(bool asynchronous)
			{
				// Create is only valid once Destroy has cleared Task; calling it twice throws.
				if (Task != null)
					throw new InvalidOperationException();
					
				if (asynchronous)
				{
					cancellation = new CancellationTokenSource();
					Func<CancellationToken, Task<GameObject>> creator = async (ct) =>
						{
							await concurrentCreateAsyncs.WaitAsync();
							try
							{
								ct.ThrowIfCancellationRequested();
								GameObject gameObject = await world.CreateObjectAsync(template, parent: null, position: null, rotation: null, options: CreateOptions.Disabled | CreateOptions.ForceUnpooled, sourceName: null, cancellationToken: ct);
								// Creation may finish after cancellation; the object is then
								// destroyed here, because nothing else would ever own it.
								if (ct.IsCancellationRequested)
								{
									gameObject.Destroy();
									ct.ThrowIfCancellationRequested();
								}
								// The Pooled flag is set only once the object exists and is
								// cleared in Destroy before the object is destroyed.
								gameObject.SetFlag(GameObject.FlagsType.Pooled, true);
								return gameObject;
							}
							finally
							{
								concurrentCreateAsyncs.Release();
							}
						};
					Task = creator(cancellation.Token);
				}
				else
				{
					Task = new Task<GameObject>(() =>
					{
						GameObject gameObject = world.CreateObject(template, parent: null, position: null, rotation: null, options: CreateOptions.Disabled | CreateOptions.ForceUnpooled, sourceName: null);
						gameObject.SetFlag(GameObject.FlagsType.Pooled, true);
						return gameObject;
					});
					// The synchronous path runs the task on the calling thread, so Task is
					// complete as soon as Create returns.
					Task.RunSynchronously();
				}
			}

			private void Destroy()
			{
				if (cancellation != null)
					MoreAsync.CancelAndDispose(ref cancellation);

				// Only a completed task holds an object to destroy; a cancelled or faulted one has
				// nothing to release.
				if (Task.Status == TaskStatus.RanToCompletion)
				{
					GameObject gameObject = Task.Result;
					gameObject.SetFlag(GameObject.FlagsType.Pooled, false);
					gameObject.Destroy();
				}
				
				Task = null;
			}

			public void Dispose()
			{
				Destroy();
			}
			
			public bool IsAsynchronous { get { return cancellation != null; } }
			public Task<GameObject> Task { get; private set; }
			public GameObject GameObject
			{
				get
				{
					// Avoid a deadlock that would occur if we were awaiting the task whereas the pool is being populated within the world's loading synchronization context
					if (IsAsynchronous && world.PlayMode == PlayMode.Loading)
						throw new InvalidOperationException("Spawning an async-pooled object while loading world is not supported. World synchronization context will not be run.");

					// If the pool has not been completely populated while the object was taken (even by copy) from the pool, we give this pooled object a new clean instance
					if (!Task.IsCompleted)
					{
						// Drops the unfinished async creation, cancelling it, and rebuilds
						// synchronously so the caller gets an object right away.
						Destroy();
						Create(false);
					}
					
					return Task.Result;
				}
			}
			
			public Time SpawnDate { get; set; }
		}
		
		private bool mandatory;
		private int maxSize;
		private TObject template;
		private int minSize;
		private ObjectPool<PooledGameObject> pool;
		
		/// <summary>
		/// Per-thread stack telling CreateGameObject whether the pool is filling for Preload or
		/// PreloadAsync; a stack keeps nested calls correct, and an empty stack means synchronous.
		/// </summary>
		private static ThreadLocal<Stack<bool>> asynchronous = new ThreadLocal<Stack<bool>>(() => new Stack<bool>());
		
		/// <summary>
		/// Initializes a new instance of the GameObjectPool class.
		/// </summary>
		/// <param name="template">Template from which new game objects will be spawned.</param>
		/// <param name="world">Parent world.</param>
		public GameObjectPool(World world, TObject template)
		{
			World = world;
			Parent = null;
			
			if (template == null)
				throw new ArgumentNullException("template");
				
			this.template = template;
			this.maxSize = -1;
			this.minSize = 0;
			this.mandatory = false;
			
			this.pool = new ObjectPool<PooledGameObject>(CreateGameObject, DestroyGameObject);
			this.pool.AutoDispose = false;
			this.pool.MinSize = 0;
			this.pool.MaxSize = -1;
		}

		/// <summary>
		/// If enabled, recycling will take over an existing game object in the pool rather than creating a new object. Recycling cannot take place of a non-zero Mandatory pool or if MaxSize is -1 (unlimited size). The default value is false.
		/// </summary>
		public bool Recycle { get; set; }
		
		/// <summary>
		/// Gets or sets the mindatory property, which indicates whether the pool is a performance-critical and expected to have a fixed size, as smaller as possible. For a mandatory pool (value is true), MinSize and MaxSize are respectively 0 and -1 by default. For a non-mandatory pool (value is false), the MaxSize has a default value of -1, meaning unlimited size.
		/// </summary>
		public bool Mandatory
		{
			get
			{ 
				return mandatory;
			}

			set
			{
				if (mandatory != value)
				{
					mandatory = value;
					// Leaving mandatory mode restores unlimited size with no preload; becoming
					// mandatory keeps the current sizes.
					if (!mandatory)
					{
						MaxSize = -1;
						MinSize = 0;
					}
				}
			}
		}
		
		/// <summary>
		/// Gets the template from which game objects are spawned.
		/// </summary>
		public TObject Template { get { return template; } }
		
		/// <summary>
		/// Gets of sets the minimum number of game objects that must live in this pool. If the minimum size is above zero, all game objects are pre-created and pre-loaded when the pool is created or when a higher MinSize is specified. Be aware that game objects are never unspawned automatically.
		/// </summary>
		public int MinSize
		{
			get
			{
				return minSize;
			}

			set
			{
				if (minSize != value)
				{
					// Preload runs only when the value changes; raising it creates the missing
					// objects synchronously.
					minSize = value;
					Preload();
				}
			}
		}

		/// <summary>
		/// Sets the minimum number of game objects that must live in this pool. All game objects are pre-created and pre-loaded when the pool is created or when a higher MinSize is specified.
		/// </summary>
		public async Task SetMinSizeAsync(int value)
		{
			if (minSize != value)
			{
				minSize = value;
				await PreloadAsync();
			}
		}

		
		/// <summary>
		/// Gets or sets the maximum number of game objects that can live in this pool simultaneously. Use a value of -1 for unlimited pools.
		/// </summary>
		public int MaxSize
		{
			get
			{
				return maxSize;
			}

			set
			{
				maxSize = value;
				pool.MaxSize = maxSize;
			}
		}
		
		/// <summary>
		/// Gets the number of game objects currently used by the parent game, by spawned game object.
		/// </summary>
		public int UsedCount { get { return pool.UsedCount; } }

		/// <summary>
		/// Resets the accumulated usage statistics.
		/// </summary>
		public void ResetUsage()
		{
			pool.ResetUsage();
		}

		/// <summary>
		/// Releases all resources allocated for this pool.
		/// </summary>
		public void Dispose()
		{
			pool.Dispose();
		}
		
		private void Preload()
		{
			asynchronous.Value.Push(false);
			// Setting pool.MinSize makes the pool create objects through CreateGameObject, which
			// reads the flag pushed here.
			pool.MinSize = minSize;
			asynchronous.Value.Pop();
		}

		private async Task PreloadAsync()
		{
			asynchronous.Value.Push(true);
			pool.MinSize = minSize;
			asynchronous.Value.Pop();

			// Wait all GameObjects to finish their async preloading
			// (pool.MinSize=x;Reset() is not synchronous, it only create 'x' TaskCompletionSources.)
			await Task.WhenAll(pool.AllObjects.Select(x => x.Task).ToList());
		}

		private void Reset()
		{
			pool.Reset();
		}
		
		/// <summary>
		/// Destroys unused pre-allocated game objects if any.
		/// </summary>
		public void Clean()
		{
			pool.Clean();
		}
		
		private PooledGameObject CreateGameObject()
		{
			Stack<bool> stack = asynchronous.Value;
			// Asynchronous only when the innermost Preload call asked for it; a plain spawn
			// creates synchronously.
			return new PooledGameObject(World, Template, stack.Count > 0 && stack.Peek()) { };
		}

		private void DestroyGameObject(PooledGameObject pooledObject)
		{
			pooledObject.Dispose();
		}
		
		/// <summary>
		/// Clones a game object within this pool.
		/// </summary>
		/// <param name="position">Position of the spawned game object.</param>
		/// <returns>Clone game object.</returns>
		public GameObject Spawn(Vector3 position = default(Vector3))
		{
			return Spawn(position, null);
		}
		public GameObject Spawn(Vector3 position, Quaternion? rotation)
		{
			PooledGameObject pooledGameObject = null;
			if (Recycle)
			{
				// A MaxSize of zero can hold no object, so recycling would loop forever.
				if (pool.MaxSize == 0)
					throw new InvalidOperationException(String.Format("Trying to recycle {0} from an empty pool", Template.SourceName));

				pooledGameObject = pool.TryTakeObject();
				// Each pass frees the object with the oldest SpawnDate; it can fail for an object
				// still loading, which then repeats.
				while (pooledGameObject == null)
				{
					// Unspawn the one that was created first (we don't want to use Time.ElapsedTime, as it is in pause mode while loading)
					pooledGameObject = pool.AllObjects.MinBy(x => x.SpawnDate);
					Unspawn(pooledGameObject.GameObject);
					pooledGameObject = pool.TryTakeObject();
				}
			}
			else
			{
				// Stops an unlimited take only when the pool is bounded and has no free object
				// left.
				if (pool.FreeCount == 0 && pool.MaxSize != -1)
					throw new InvalidOperationException(String.Format("Pool upper limit '{0}' reached for object of type '{1}'", pool.MaxSize, Template.SourceName));

				pooledGameObject = pool.TakeObject();
			}

			GameObject gameObject = pooledGameObject.GameObject;
			// SpawnDate is the world's total time, which gives the order of spawns used by
			// recycling.
			pooledGameObject.SpawnDate = World.TotalTime;
			
			gameObject.WorldPosition = position;
			if (rotation != null)
				gameObject.LocalRotation = (Quaternion)rotation;

			return gameObject;
		}

		private bool UnspawnObject(PooledGameObject pooledObject)
		{
			// Only a finished object can go back to the pool; one still being created returns
			// false and stays taken.
			if (pooledObject.Task.Status == TaskStatus.RanToCompletion)
			{
				GameObject gameObject = pooledObject.Task.Result;
				gameObject.Enabled = false;
				gameObject.Parent = null;
				
				return pool.FreeObject(pooledObject);
			}
			
			return false;
		}

		/// <summary>
		/// Unspawns all game objects from the pool.
		/// </summary>
		public void UnspawnAll()
		{
			// Works on a copy, because freeing objects changes the pool's collection during the
			// loop.
			foreach (PooledGameObject pooledObject in pool.AllObjects.ToList())
				UnspawnObject(pooledObject);
		}

		/// <summary>
		/// Unspawns a game object from a game object pool which created it.
		/// </summary>
		/// <param name="gameObject">Game object to unspawn.</param>
		/// <returns>True if the game object is successfully unspanwed.</returns>
		internal static bool Unspawn(GameObject gameObject)
		{
			if (gameObject.Template != null)
			{
				GameObjectPool pool = gameObject.World.GetGameObjectPool(gameObject.Template);
				if (pool != null)
				{
					// Finds the pool entry by object identity; only completed entries are checked,
					// since Result would block on the others.
					PooledGameObject pooledObject = pool.pool.AllObjects.FirstOrDefault(x => { return x.Task.Status == TaskStatus.RanToCompletion && x.Task.Result == gameObject; });
					return pool.UnspawnObject(pooledObject);
				}
			}
			
			return false;
		}
		
		public ObjectPoolUsageInfo UsageInfo { get { return pool.UsageInfo; } }
		public GameObject Parent { get; set; }
		public World World { get; private set; }
	}
}
