using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	/// <summary>
	/// What a path starts from or leads to.
	/// </summary>
	public enum PathObjectType
	{
		Object,
		Component,
		Property,
	}

	/// <summary>
	/// A path through the scene: game objects separated by '/' ("A/B", ".." for the parent, a
	/// leading '/' for the top of the tree), then ':' and a component's name or type name, then
	/// '.' and a property path ("A/B:Mesh.Material.Color"). A path from a component is its
	/// property path alone ("Material.Color").
	/// </summary>
	public class PathQuery
	{
		readonly string path;
		readonly bool fromTop;
		readonly string[] objects;
		readonly string component;
		readonly string[] properties;

		public PathQuery(string path)
		{
			this.path = path;
			var colon = path.IndexOf(':');
			var objectPart = colon < 0 ? path : path.Substring(0, colon);
			if(colon >= 0)
			{
				var rest = path.Substring(colon + 1);
				var dot = rest.IndexOf('.');
				component = dot < 0 ? rest : rest.Substring(0, dot);
				properties = dot < 0 ? new string[0] : rest.Substring(dot + 1).Split('.');
			}
			fromTop = objectPart.StartsWith("/");
			objects = objectPart.Split('/').Where(s => s.Length != 0).ToArray();
		}

		/// <summary>
		/// Whether the path leads from the given kind of node to the given kind.
		/// </summary>
		public bool IsSupported(PathObjectType from, PathObjectType to)
		{
			if(from == PathObjectType.Component)
				return to == PathObjectType.Property && component == null && path.Length != 0 && !path.Contains('/');
			switch(to)
			{
				case PathObjectType.Object:
					return component == null;
				case PathObjectType.Component:
					return !string.IsNullOrEmpty(component) && properties.Length == 0;
				default:
					return !string.IsNullOrEmpty(component) && properties.Length != 0;
			}
		}

		public IEnumerable<GameObject> FindObjects(GameObject start)
		{
			if(start == null)
				return Enumerable.Empty<GameObject>();
			if(fromTop)
				start = start.ParentsAndSelf.Last();
			IEnumerable<GameObject> current = new[] { start };
			foreach(var name in objects)
			{
				if(name == ".")
					continue;
				current = name == ".."
					? current.Select(o => o.Parent).Where(o => o != null)
					: current.SelectMany(o => o.Children.Where(c => c.Name == name));
			}
			return current;
		}

		public IEnumerable<Component> FindComponents(GameObject start)
		{
			return FindObjects(start).SelectMany(o => o.Components.Where(c => c.Name == component || c.GetType().Name == component || c.GetType().FullName == component));
		}

		public IEnumerable<PropertyReference> FindProperties(GameObject start)
		{
			return FindComponents(start).SelectMany(FindProperties);
		}

		public IEnumerable<PropertyReference> FindProperties(Component start)
		{
			if(start == null)
				return Enumerable.Empty<PropertyReference>();
			var reference = PropertyReference.FromNames(start, component == null ? path.Split('.') : properties);
			return reference == null ? Enumerable.Empty<PropertyReference>() : new[] { reference };
		}
	}
}
