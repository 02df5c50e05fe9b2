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
	/// A path through the scene, its steps separated by '/' (or '\' or ':'), ".." for the parent
	/// and a leading '/' for the top of the tree. Which steps are what follows from what the path
	/// leads to: "A/B" leads to object B; "A/B/Mesh" to the component Mesh (by name or type name)
	/// of A/B; "A/B/Mesh.Material.Color" to a property of that component. From a component, the
	/// path is a property path alone ("Material.Color").
	/// </summary>
	public class PathQuery
	{
		static readonly char[] separators = { '/', '\\', ':' };

		readonly string path;
		readonly bool fromTop;
		readonly string[] steps;

		public PathQuery(string path)
		{
			this.path = path;
			fromTop = path.StartsWith("/");
			steps = path.Split(separators).Where(s => s.Length != 0).ToArray();
		}

		/// <summary>
		/// Whether the path leads from the given kind of node to the given kind.
		/// </summary>
		public bool IsSupported(PathObjectType from, PathObjectType to)
		{
			if(from == PathObjectType.Component)
				return to == PathObjectType.Property && path.Length != 0 && path.IndexOfAny(separators) < 0;
			switch(to)
			{
				case PathObjectType.Object:
					return true;
				case PathObjectType.Component:
					return steps.Length != 0;
				default:
					return steps.Length != 0 && steps[steps.Length - 1].IndexOf('.') > 0;
			}
		}

		IEnumerable<GameObject> Walk(GameObject start, IEnumerable<string> objects)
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

		public IEnumerable<GameObject> FindObjects(GameObject start)
		{
			return Walk(start, steps);
		}

		IEnumerable<Component> FindComponents(GameObject start, string component)
		{
			return Walk(start, steps.Take(steps.Length - 1))
				.SelectMany(o => o.Components.Where(c => c.Name == component || c.GetType().Name == component || c.GetType().FullName == component));
		}

		public IEnumerable<Component> FindComponents(GameObject start)
		{
			return FindComponents(start, steps[steps.Length - 1]);
		}

		public IEnumerable<PropertyReference> FindProperties(GameObject start)
		{
			var last = steps[steps.Length - 1];
			var dot = last.IndexOf('.');
			var properties = last.Substring(dot + 1).Split('.');
			return FindComponents(start, last.Substring(0, dot)).SelectMany(c => Properties(c, properties));
		}

		public IEnumerable<PropertyReference> FindProperties(Component start)
		{
			return Properties(start, path.Split('.'));
		}

		static IEnumerable<PropertyReference> Properties(Component component, string[] names)
		{
			var reference = component == null ? null : PropertyReference.FromNames(component, names);
			return reference == null ? Enumerable.Empty<PropertyReference>() : new[] { reference };
		}
	}
}
