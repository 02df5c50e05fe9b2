using System;
using System.Linq;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Finds a type by its name in the loaded assemblies, the game's among them.
	/// </summary>
	public static class TypeUtil
	{
		/// <summary>
		/// A full or assembly-qualified name. Null when no loaded assembly has it.
		/// </summary>
		public static Type GetType(string typeName)
		{
			return Type.GetType(typeName) ?? AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => !a.IsDynamic)
				.Select(a => a.GetType(typeName))
				.FirstOrDefault(t => t != null);
		}
	}
}
