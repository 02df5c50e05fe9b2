/*
 * Connects a native QA automation object to this managed component. The constructor first
 * registers the instance in a static id map. It then creates the native object with that id and
 * one shared static callback. Native code later calls back with an id and a method name; the id is
 * looked up in the map and the named method is invoked by reflection on that instance. Every
 * native call goes through a wrapper that throws ObjectDisposedException once the handle is zero.
 * Engine hooks drive the native side: each update ticks it, and each loaded scene starts its
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Ixtarex.Aspects;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
	[Component("QA Automation", true)]
	public class QAAutomationComponent : Component, IDisposable, INativeReference
	{
		/// <summary>
		/// Key of this instance in instancesIdMap, and the value handed to native code so its
		/// callbacks can find this object again.
		/// </summary>
		private int instanceId;

		private static int nextInstanceId = 0;
		/// <summary>
		/// Lets the static callback reach the right object. An entry is added on construction and
		/// removed only by an explicit Dispose.
		/// </summary>
		private static Dictionary<int, QAAutomationComponent> instancesIdMap = new Dictionary<int, QAAutomationComponent>();

		public delegate void OnAskForInformation(int instance, string methodName);
		/// <summary>
		/// Kept in a static field so the delegate whose function pointer native code holds stays
		/// reachable. One delegate serves every instance, which is why each callback carries an id.
		/// </summary>
		private static OnAskForInformation OnAskForInformationDelegate = new OnAskForInformation(AskForInformationStatic);

		#region INTERFACE INativeReference

		[TemplateIgnore(true)]
		private IntPtr self;

		[TemplateIgnore(true)]
		IntPtr INativeReference.Self
		{
			get
			{
				return self;
			}
		}

		#endregion INTERFACE INativeReference

		public event Action PopulateNotificationListEvent;
		public event Action PopulateActiveEventsListEvent;

				#region CONSTRUCTORS AND DESTRUCTOR

		/// <summary>
		/// When false, CloseHandle leaves the native object alone and InitSelf suppresses the
		/// finalizer, leaving the pointer's lifetime to the caller of InitSelf.
		/// </summary>
		private bool autoDestroy = true;

		/// <summary>
		/// Raised only from an explicit Dispose; the constructor subscribes the map cleanup to it.
		/// </summary>
		protected event Action Disposing;

		protected void InitSelf(IntPtr _self, bool autoDestroy = true)
		{
			self = _self;
			this.autoDestroy = autoDestroy;

			if (!autoDestroy)
			{
				GC.SuppressFinalize(this);
			}
		}

		private void CloseHandle()
		{
			// The pointer is zeroed after destruction, so a second call does nothing.
			if (self != IntPtr.Zero && autoDestroy)
			{
				QAAutomationComponent_Destruct(self);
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

		private bool disposed;
		/// <summary>
		/// Runs at most once. A true argument, as passed by Dispose, also raises Disposing and so
		/// drops the map entry before the handle is closed.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (Disposing != null)
					{
						Disposing();
					}
				}

				CloseHandle();

				disposed = true;
			}
		}

		/// <summary>
		/// Only writes a console warning; it does not call Dispose2.
		/// </summary>
		~QAAutomationComponent()
		{
			Console.WriteLine("WARNING: Object of type QAAutomationComponent was not disposed");
		}

		public QAAutomationComponent()
		{
			// The id enters the map before the native object is created, so the id passed to
			// native code already resolves in AskForInformationStatic.
			instanceId = AssignInstanceId(this);
			ConstructNative(instanceId, OnAskForInformationDelegate);
			this.Disposing += QAAutomationComponent_Disposing;
		}

		/// <summary>
		/// Removes the map entry on an explicit Dispose.
		/// </summary>
		private void QAAutomationComponent_Disposing()
		{
			UnassignInstanceId(instanceId);
		}

		/// <summary>
		/// Virtual so a subclass can create the native object differently. The base version passes
		/// true, so the returned pointer is destroyed on close.
		/// </summary>
		protected virtual void ConstructNative(int instance, OnAskForInformation askForInfoCallBack)
		{
			InitSelf(QAAutomationComponent_Construct(instance, askForInfoCallBack), true);
		}

		#endregion CONSTRUCTORS AND DESTRUCTOR

		#region PInvokes

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_Destruct(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr QAAutomationComponent_Construct(int instance, OnAskForInformation askForInfoCallBack);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_UpdateQAAutomation_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_StartManager_private(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_SetMethodInfoData(IntPtr self, string jsonData);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_OnShopUpdated(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_SetFirstLoadTime(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_DownloadStarted(IntPtr self, string dlcName, int sizeType, int dlcType);

		/// <summary>
		/// The extern bool is marshalled as a single byte rather than the default four-byte BOOL.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_DownloadEnded(IntPtr self, string dlcName, [MarshalAs(UnmanagedType.U1)] bool success);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_DownloadsPaused(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_DownloadsResumed(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_EnterSection(IntPtr self, string location);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_ExitSection(IntPtr self, string location);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QAAutomationComponent_AddLogMsg(IntPtr self, string msg);

		#endregion PInvokes

		#region PINVOKES REDIRECTIONS

		/// <summary>
		/// Each wrapper in this region reads the pointer through INativeReference.Self and throws
		/// ObjectDisposedException when it is zero. After disposal, calls therefore fail in managed
		/// code and never pass a zero pointer to native code.
		/// </summary>
		protected void UpdateQAAutomation_private()
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_UpdateQAAutomation_private. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_UpdateQAAutomation_private(ptr);
		}

		protected void StartManager_private()
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_StartManager_private. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_StartManager_private(ptr);
		}

		public void SetMethodInfoData(string jsonData)
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_SetMethodInfoData. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_SetMethodInfoData(ptr, jsonData);
		}

		public void OnShopUpdated()
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_OnShopUpdated. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_OnShopUpdated(ptr);
		}

		public void SetFirstLoadTime()
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_SetFirstLoadTime. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_SetFirstLoadTime(ptr);
		}

		public void DownloadStarted(string dlcName, int sizeType, int dlcType)
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_DownloadStarted. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_DownloadStarted(ptr, dlcName, sizeType, dlcType);
		}

		public void DownloadEnded(string dlcName, [MarshalAs(UnmanagedType.U1)] bool success)
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_DownloadEnded. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_DownloadEnded(ptr, dlcName, success);
		}

		public void DownloadsPaused()
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_DownloadsPaused. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_DownloadsPaused(ptr);
		}

		public void DownloadsResumed()
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_DownloadsResumed. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_DownloadsResumed(ptr);
		}

		public void EnterSection(string location)
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_EnterSection. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_EnterSection(ptr, location);
		}

		public void ExitSection(string location)
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_ExitSection. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_ExitSection(ptr, location);
		}

		public void AddLogMsg(string msg)
		{
			IntPtr ptr = ((INativeReference)this).Self;

			if (ptr == IntPtr.Zero)
			{
				throw new ObjectDisposedException("QAAutomationComponent", "Failed to call QAAutomationComponent_AddLogMsg. QAAutomationComponent is disposed.");
			}

			QAAutomationComponent_AddLogMsg(ptr, msg);
		}

		#endregion PINVOKE REDIRECTIONS

		/// <summary>
		/// Ids grow by one per constructed instance and are not reused: the first instance gets 0,
		/// the second 1, and disposing instance 0 does not free 0.
		/// </summary>
		private static int AssignInstanceId(QAAutomationComponent qaAutomationComponent)
		{
			int id = nextInstanceId;

			instancesIdMap[id] = qaAutomationComponent;

			nextInstanceId++;

			return id;
		}

		private static void UnassignInstanceId(int instanceId)
		{
			instancesIdMap.Remove(instanceId);
		}

		/// <summary>
		/// A reverse P/Invoke under ahead-of-time compilation needs a static method marked with
		/// this attribute, so per-instance dispatch goes through the id map. An id with no entry,
		/// for example after Dispose, is ignored.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback(typeof(OnAskForInformation))]
		private static void AskForInformationStatic(int instance, string methodName)
		{
			if (instancesIdMap.ContainsKey(instance))
			{
				instancesIdMap[instance].AskForInformation(methodName);
			}
		}

		private void AskForInformation(string methodName)
		{
			// Looks up a public method of the runtime type by exact name and invokes it with no
			// arguments. Parameterless methods such as GetGeneralInfo and PopulateNotificationList
			// are reachable this way. An unknown name is ignored; a method needing parameters
			// makes Invoke throw, and overloads make GetMethod throw.
			MethodInfo methodInfo = GetType().GetMethod(methodName);

			if (methodInfo != null)
			{
				methodInfo.Invoke(this, null);
			}
		}

		public override void OnStart()
		{
			base.OnStart();
			// Every scene load starts the native manager through Scene_loadedScene; OnStop
			// detaches the handler again.
			this.World.LoadedScene += Scene_loadedScene;
		}

		public override void OnStop()
		{
			base.OnStop();
			this.World.LoadedScene -= Scene_loadedScene;
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			// Ticks the native side once per engine update, and throws once the component has been
			// disposed.
			UpdateQAAutomation_private();
		}

		public void GetGeneralInfo()
		{
			// Reply to a native request. For a game name Demo, the data sent is { "gameName" :
			// "Demo"}.
			SetMethodInfoData("{ \"gameName\" : \"" + GameApplication.Instance.GameName + "\"}");
		}

		public void PopulateNotificationList()
		{
			// Lets managed subscribers fill the list when native code asks for it by method name;
			// with no subscriber nothing happens.
			if (PopulateNotificationListEvent != null)
			{
				PopulateNotificationListEvent();
			}
		}

		public void PopulateActiveEventsList()
		{
			// Same pattern as PopulateNotificationList, for the active events list.
			if (PopulateActiveEventsListEvent != null)
			{
				PopulateActiveEventsListEvent();
			}
		}

		public void Scene_loadedScene(object sender, EventArgs e)
		{
			// Throws ObjectDisposedException if a scene loads after disposal while this handler is
			// still attached.
			StartManager_private();
		}
	}
}
