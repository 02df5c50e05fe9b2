// Stand-in for the data the native scene graph keeps on each scene node for the managed side:
// its render layers and cull mode, one object per node handle, a value kept by its setter and
// given back by its getter.
using System;
using System.Collections.Concurrent;

namespace Ixtarex.Engine
{
	public class SceneNodeUserData
	{
		static readonly ConcurrentDictionary<IntPtr, SceneNodeUserData> nodes = new ConcurrentDictionary<IntPtr, SceneNodeUserData>();

		/// <summary>
		/// The user data of the node behind the handle; null for a null handle.
		/// </summary>
		public static SceneNodeUserData FromHandle(IntPtr handle)
		{
			return handle == IntPtr.Zero ? null : nodes.GetOrAdd(handle, h => new SceneNodeUserData());
		}

		public string RenderLayers { get; set; }

		public SceneNodeCullMode CullMode { get; set; }
	}

	/// <summary>
	/// When the renderer culls a node: by its bounds (Default), always, or never.
	/// </summary>
	public enum SceneNodeCullMode
	{
		Default,
		Always,
		Never,
	}

	/// <summary>
	/// The kind of a native scene node, as the managed component that stands for it.
	/// </summary>
	public enum SceneNodeType
	{
		Node,
		MaterialComponent,
		EmbeddedAnimatorComponent,
		MeshComponent,
		LightComponent,
		CameraComponent,
		BillboardComponent,
		ParticleSystemComponent,
		ForceComponent,
		SnapComponent,
		NodeBinderComponent,
	}
}
