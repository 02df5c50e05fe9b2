/*
 * Wraps one native engine object from the nativeengine library and keeps the managed state around
 * it: loaded SWF files, a merged map from class name to definition, native objects tracked against
 * weak owner references, bitmap data waiting to redraw, active timers and the touch manager.
 * GetFile fills the class map that GetDefinition and CreateDisplayObject read. Native objects
 * register with an owner, and repeated GarbageNativeObjects calls dispose those whose owner was
 * collected and drop queued entries. Each rendering wrapper checks the native pointer first, while
 * Dispose frees registered objects and SWF files before destructing the native engine.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Constructed only through Instance, since the constructor is private and builds the native
	/// engine straight away.
	/// </summary>
	public class FlashEngine : IDisposable, INativeReference
	{
		private static FlashEngine instance;
		/// <summary>
		/// Sums frame deltas so the dead-owner scan in GarbageNativeObjects runs once per
		/// gcIntervalMS instead of on every call.
		/// </summary>
		private TimeSpan gcTimeAccumulator = new TimeSpan();
		private const int gcIntervalMS = 2000;

		/// <summary>
		/// Native pointer from FlashEngine_Construct; zero after CloseHandle, which is the state
		/// GetSelfOrThrow tests for.
		/// </summary>
		[Ixtarex.Templates.TemplateIgnore(true)]
		private IntPtr self;
		/// <summary>
		/// Makes Dispose2 do its work once; later calls do nothing.
		/// </summary>
		private bool disposed;

		#region Native imports
		[DllImport("nativeengine", EntryPoint = "FlashEngine_Destruct", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_Destruct(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_Construct", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr FlashEngine_Construct();

		[DllImport("nativeengine", EntryPoint = "FlashEngine_Init", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_Init(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_BeginSubmitMask", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_BeginSubmitMask(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_EndSubmitMask", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_EndSubmitMask(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_DisableMask", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_DisableMask(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_SetBlendMode", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_SetBlendMode(IntPtr self, int blendMode);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_AddFilter", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_AddFilter(IntPtr self, IntPtr fParams, IntPtr bParams, int Id);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_BeginFilter", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_BeginFilter(IntPtr self, float x, float y, float width, float height);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_EndFilter", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_EndFilter(IntPtr self, float x, float y, float width, float height);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_GetFontMaxScale", CallingConvention = CallingConvention.Cdecl)]
		private static extern float FlashEngine_GetFontMaxScale(IntPtr self);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_SetFontMaxScale", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_SetFontMaxScale(IntPtr self, float maxScale);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_SetFontScale", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_SetFontScale(IntPtr self, float maxScale);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_GetGlyphTextureCacheSize", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_GetGlyphTextureCacheSize(IntPtr self, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_SetGlyphTextureCacheSize", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_SetGlyphTextureCacheSize(IntPtr self, IntPtr size);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_GetBitmapTextureCacheSize", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_GetBitmapTextureCacheSize(IntPtr self, IntPtr ret);

		[DllImport("nativeengine", EntryPoint = "FlashEngine_SetBitmapTextureCacheSize", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FlashEngine_SetBitmapTextureCacheSize(IntPtr self, IntPtr size);
		#endregion // Native imports

		/// <summary>
		/// Created on first read, which constructs the native engine. The same object stays here
		/// after Dispose, and its rendering calls then throw ObjectDisposedException.
		/// </summary>
		public static FlashEngine Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new FlashEngine();
				}
				return instance;
			}
		}

		public event EventHandler ObjectCreated;

		/// <summary>
		/// Class name to definition across all loaded files; the first loaded file that maps a name
		/// keeps it.
		/// </summary>
		private Dictionary<string, UI.Flash.CharacterDefinition> mergedClassMap = new Dictionary<string, UI.Flash.CharacterDefinition>();
		/// <summary>
		/// Cache keyed by the exact filename string passed to GetFile.
		/// </summary>
		private Dictionary<string, SWFFile> swfFiles = new Dictionary<string, SWFFile>();
		/// <summary>
		/// Key is the native object and value a weak reference to its owner, so tracking never
		/// keeps the owner alive and a dead owner marks the key for disposal. Also serves as the
		/// lock for this map and the list below.
		/// </summary>
		private Dictionary<IDisposable, WeakReference> nativeObjects = new Dictionary<IDisposable, WeakReference>();
		/// <summary>
		/// Keys to drop from nativeObjects at the end of the next GarbageNativeObjects call, filled
		/// by DisposeNativeObjectDeferred and by the scan itself, because the dictionary can't
		/// change while it is being enumerated.
		/// </summary>
		private List<IDisposable> disposedNativeObject = new List<IDisposable>();
		private TouchManager touchManager = new TouchManager();
		private HashSet<UI.Flash.Display.BitmapData> dirtyBitmapDatas = new HashSet<UI.Flash.Display.BitmapData>();
		/// <summary>
		/// Weak, so a timer nobody else holds can be collected and is then pruned by
		/// UpdateActiveTimers.
		/// </summary>
		private List<WeakReference<UI.Flash.Display.Timer> > activeTimers = new List<WeakReference<UI.Flash.Display.Timer>>();
		/// <summary>
		/// False only when InitSelf is told the native object is owned elsewhere; CloseHandle then
		/// leaves it alone.
		/// </summary>
		private bool autoDestroy = true;

		public TouchManager TouchManager
		{
			get
			{
				return touchManager;
			}
		}

		private FlashEngine()
		{
			ConstructNative();
			// Subscribed here so the explicit Dispose path frees every registered native object
			// and SWF file before the native engine is destructed.
			Disposing += FlashEngine_Disposing;
		}
		

		/// <summary>
		/// Runs from Dispose2 before CloseHandle. Disposes each registered native object whether or
		/// not its owner is alive, then each loaded SWF file; the SWF cache and class map keep
		/// their entries.
		/// </summary>
		void FlashEngine_Disposing()
		{
			foreach (var obj in nativeObjects.Keys)
			{
				obj.Dispose();
			}
			
			nativeObjects.Clear();
			foreach (var swfFile in swfFiles.Values)
			{
				swfFile.Dispose();
			}
		}
		
		public void EnsureInitialized()
		{
		}

		public void OnObjectCreated(object source)
		{
			if (ObjectCreated != null)
			{
				ObjectCreated(source, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException if the same native object is registered twice.
		/// </summary>
		public void RegisterNativeObject(IDisposable nativeObject, object owner)
		{
			lock (nativeObjects)
			{
				nativeObjects.Add(nativeObject, new WeakReference(owner));
			}
		}

		/// <summary>
		/// Disposes at once and stops tracking, under the same lock the scan uses.
		/// </summary>
		public void DisposeNativeObject (IDisposable nativeObject)
		{
			lock (nativeObjects)
			{
				nativeObject.Dispose();
				nativeObjects.Remove(nativeObject);
			}
		}
		
		/// <summary>
		/// Only queues the object; the next GarbageNativeObjects call removes it from tracking and
		/// does not call Dispose on it.
		/// </summary>
		public void DisposeNativeObjectDeferred (IDisposable nativeObject)
		{
			lock (nativeObjects)
			{
				disposedNativeObject.Add(nativeObject);
			}
		}
		
		/// <summary>
		/// Each call adds the application's frame delta; once 2000 ms has built up, for example
		/// after 125 calls of 16 ms, the sum resets and every native object whose owner is gone is
		/// disposed and queued. All queued keys, scanned or deferred, are then removed at the end
		/// of every call.
		/// </summary>
		public void GarbageNativeObjects()
		{
			// Time.Milliseconds is the whole delta in milliseconds.
			this.gcTimeAccumulator += TimeSpan.FromMilliseconds(GameApplication.Instance.ApplicationDeltaTime.Milliseconds);
			
			// The reset drops any excess, so with a sum of 2010 ms the extra 10 ms is lost and the
			// next scan is a full interval later.
			if (gcTimeAccumulator.TotalMilliseconds >= gcIntervalMS)
			{
				gcTimeAccumulator = new TimeSpan();
				lock (nativeObjects)
				{
					foreach (var kvp in nativeObjects)
					{
						if (!kvp.Value.IsAlive)
						{
							kvp.Key.Dispose();
							disposedNativeObject.Add(kvp.Key);
						}
					}
				}
			}
			
			// A separate loop because removing keys while enumerating the dictionary above would
			// throw InvalidOperationException.
			lock (nativeObjects)
			{
				foreach (var nativeObject in disposedNativeObject)
				{
					nativeObjects.Remove(nativeObject);
				}
				disposedNativeObject.Clear();
			}
		}

		/// <summary>
		/// Existence is checked before the cache, so a file no longer present throws
		/// FileNotFoundException even when it was loaded earlier.
		/// </summary>
		public SWFFile GetFile(string filename)
		{
			SWFFile swfFile;
			if (!GlfStream.Exists(filename))
			{
				throw new FileNotFoundException(filename);
			}
			if (!swfFiles.TryGetValue(filename, out swfFile))
			{
				swfFile = new SWFFile(filename);
				swfFiles.Add(filename, swfFile);
				// Only symbols whose tag has a definition are merged, and names already present
				// are kept, so if two files export the same class name GetDefinition returns the
				// first file's definition.
				foreach (var kvp in swfFile.symbolMapping)
				{
					int tag = kvp.Key;
					string className = kvp.Value;
					if (swfFile.definitions.ContainsKey(tag))
					{
						UI.Flash.CharacterDefinition def = swfFile.definitions[tag];
						if (!mergedClassMap.ContainsKey(className))
						{
							mergedClassMap.Add(className, def);
						}
					}
				}
			}
			
			return swfFile;
		}
		
		/// <summary>
		/// Null for a name that no loaded file exports.
		/// </summary>
		public UI.Flash.CharacterDefinition GetDefinition(string className)
		{
			UI.Flash.CharacterDefinition definition = null;
			mergedClassMap.TryGetValue(className, out definition);
			return definition;
		}
		
		/// <summary>
		/// Returns null rather than throwing for an unknown class name, so the file must be loaded
		/// through GetFile first.
		/// </summary>
		public UI.Flash.Display.DisplayObject CreateDisplayObject(string className)
		{
			UI.Flash.CharacterDefinition definition = GetDefinition(className);
			if (definition == null)
			{
				return null;
			}
			
			return definition.CreateInstance();
		}
		
		internal void ProcessTouches(SWFComponent component)
		{
			touchManager.ProcessTouches(component);
		}
		
		/// <summary>
		/// Each bitmap is held once however often it is queued, so it redraws once per
		/// ProcessDirtyBitmapData.
		/// </summary>
		internal void QueueDirtyBitmapData(UI.Flash.Display.BitmapData bitmapData)
		{
			if (!dirtyBitmapDatas.Contains(bitmapData))
			{
				dirtyBitmapDatas.Add(bitmapData);
			}
		}
		
		internal void RemoveDirtyBitmapData(UI.Flash.Display.BitmapData bitmapData)
		{
			if (dirtyBitmapDatas.Contains(bitmapData))
			{
				dirtyBitmapDatas.Remove(bitmapData);
			}
		}
		
		/// <summary>
		/// Redraws each queued bitmap, then empties the set. RenderList must not queue or remove
		/// bitmap data, because the set is being enumerated and a change would throw
		/// InvalidOperationException.
		/// </summary>
		internal void ProcessDirtyBitmapData()
		{
			foreach (var bitmapData in dirtyBitmapDatas)
			{
				bitmapData.RenderList ();
			}
			
			dirtyBitmapDatas.Clear();
		}
		
		internal void RegisterTimer(UI.Flash.Display.Timer t)
		{
			activeTimers.Add(new WeakReference<UI.Flash.Display.Timer>(t));
		}
		
		/// <summary>
		/// Walks backwards so RemoveAt on a collected timer doesn't shift entries not yet visited.
		/// Timers registered during the walk land past the current index and are first updated on
		/// the next call.
		/// </summary>
		internal void UpdateActiveTimers(Time deltaTime)
		{
			for (int i = activeTimers.Count - 1; i >= 0; --i)
			{
				UI.Flash.Display.Timer t = null;
				if (activeTimers[i].TryGetTarget(out t))
				{
					t.Update(deltaTime);
				}
				else
				{
					activeTimers.RemoveAt(i);
				}
			}
		}

		#region Native lifetime
		[Ixtarex.Templates.TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get
			{
				return self;
			}
		}

		protected event Action Disposing;

		/// <summary>
		/// With autoDestroy false the native object belongs elsewhere: the finalizer is suppressed
		/// and CloseHandle won't destruct it.
		/// </summary>
		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			self = _self;
			this.autoDestroy = autoDestroy;
			if (!autoDestroy)
			{
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Zeroing self after destructing makes later wrapper calls fail in GetSelfOrThrow instead
		/// of using a freed pointer, and stops a second destruct.
		/// </summary>
		private void CloseHandle()
		{
			if (self != IntPtr.Zero && autoDestroy)
			{
				FlashEngine_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		/// <summary>
		/// Disposing handlers run only on the explicit path and before CloseHandle, so registered
		/// objects are released before the native engine.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					Action handler = Disposing;
					if (handler != null)
					{
						handler();
					}
				}
				CloseHandle();
				disposed = true;
			}
		}

		/// <summary>
		/// Only prints a warning; the native engine is released only through Dispose.
		/// </summary>
		~FlashEngine()
		{
			Console.WriteLine("WARNING: Object of type FlashEngine was not disposed");
		}

		protected virtual void ConstructNative()
		{
			InitSelf(FlashEngine_Construct(), true);
		}

		/// <summary>
		/// Each rendering wrapper goes through this, so a disposed engine throws
		/// ObjectDisposedException naming the native call instead of passing a zero pointer.
		/// </summary>
		private IntPtr GetSelfOrThrow(string nativeName)
		{
			IntPtr ptr = ((INativeReference)this).Self;
			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("FlashEngine", "Failed to call " + nativeName + ". FlashEngine is disposed.");
			}
			return ptr;
		}
		#endregion // Native lifetime

		#region Rendering methods
		public void Init()
		{
			FlashEngine_Init(GetSelfOrThrow("FlashEngine_Init"));
		}

		public void BeginSubmitMask()
		{
			FlashEngine_BeginSubmitMask(GetSelfOrThrow("FlashEngine_BeginSubmitMask"));
		}

		public void EndSubmitMask()
		{
			FlashEngine_EndSubmitMask(GetSelfOrThrow("FlashEngine_EndSubmitMask"));
		}

		public void DisableMask()
		{
			FlashEngine_DisableMask(GetSelfOrThrow("FlashEngine_DisableMask"));
		}

		public void SetBlendMode(int blendMode)
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_SetBlendMode");
			FlashEngine_SetBlendMode(ptr, blendMode);
		}

		public void AddFilter(IntPtr fParams, IntPtr bParams, int Id)
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_AddFilter");
			FlashEngine_AddFilter(ptr, fParams, bParams, Id);
		}

		public void BeginFilter(float x, float y, float width, float height)
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_BeginFilter");
			FlashEngine_BeginFilter(ptr, x, y, width, height);
		}

		public void EndFilter(float x, float y, float width, float height)
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_EndFilter");
			FlashEngine_EndFilter(ptr, x, y, width, height);
		}

		public float GetFontMaxScale()
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_GetFontMaxScale");
			return FlashEngine_GetFontMaxScale(ptr);
		}

		public void SetFontMaxScale(float maxScale)
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_SetFontMaxScale");
			FlashEngine_SetFontMaxScale(ptr, maxScale);
		}

		public void SetFontScale(float maxScale)
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_SetFontScale");
			FlashEngine_SetFontScale(ptr, maxScale);
		}

		/// <summary>
		/// Native code writes the size into this stack Vector2 through its address, so the native
		/// result layout must match Vector2.
		/// </summary>
		public unsafe Vector2 GetGlyphTextureCacheSize()
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_GetGlyphTextureCacheSize");
			Vector2 result = default(Vector2);
			FlashEngine_GetGlyphTextureCacheSize(ptr, (IntPtr)(&result));
			return result;
		}

		/// <summary>
		/// Passes the address of the by-value parameter copy, which stays valid only for the
		/// duration of the call.
		/// </summary>
		public unsafe void SetGlyphTextureCacheSize(Vector2 size)
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_SetGlyphTextureCacheSize");
			FlashEngine_SetGlyphTextureCacheSize(ptr, (IntPtr)(&size));
		}

		public unsafe Vector2 GetBitmapTextureCacheSize()
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_GetBitmapTextureCacheSize");
			Vector2 result = default(Vector2);
			FlashEngine_GetBitmapTextureCacheSize(ptr, (IntPtr)(&result));
			return result;
		}

		public unsafe void SetBitmapTextureCacheSize(Vector2 size)
		{
			IntPtr ptr = GetSelfOrThrow("FlashEngine_SetBitmapTextureCacheSize");
			FlashEngine_SetBitmapTextureCacheSize(ptr, (IntPtr)(&size));
		}
		#endregion // Rendering methods
	}
}
