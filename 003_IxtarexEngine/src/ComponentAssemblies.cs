using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Engine
{
	/// <summary>
	/// The assemblies that hold component types, the engine's own and the game's, and the one
	/// place components are constructed.
	/// </summary>
	public static class ComponentAssemblies
	{
		static readonly Assembly engine = typeof(Component).Assembly;

		/// <summary>
		/// The engine assembly and every loaded assembly that references it.
		/// </summary>
		public static IEnumerable<Assembly> Assemblies
		{
			get
			{
				var name = engine.GetName().Name;
				return new[] { engine }.Concat(AppDomain.CurrentDomain.GetAssemblies()
					.Where(a => a != engine && !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == name)));
			}
		}

		/// <summary>
		/// A component type that the game brings rather than the engine.
		/// </summary>
		public static bool IsGameSpecific(Type type)
		{
			return type.Assembly != engine;
		}

		/// <summary>
		/// Builds a component for the owner: the owner sits on this thread's constructor stack while
		/// the constructor runs, as the Component constructor takes it from there. A headless
		/// world gets no component whose type is marked [KeepInHeadlessMode(false)]; null then.
		/// </summary>
		public static Component CreateInstance(GameObject owner, Type type, bool headless, object[] args)
		{
			if(headless)
			{
				var keep = type.GetCustomAttribute<KeepInHeadlessModeAttribute>(true);
				if(keep != null && !keep.Keep)
					return null;
			}
			var stack = Component.ConstructorOwnerStack.Value;
			stack.Push(owner);
			try
			{
				return (Component)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
			}
			catch(TargetInvocationException e)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
			finally
			{
				stack.Pop();
			}
		}
	}
}
