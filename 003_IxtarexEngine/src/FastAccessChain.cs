using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
	/// <summary>
	/// The fast-access walk shared by Component and GameObject. A token's level counts the classes
	/// with a token map between the object's own type (level 0) and the class that declares the
	/// member; the token itself is that class's index of the member.
	/// </summary>
	internal static class FastAccessChain
	{
		static ConcurrentDictionary<Type, Type[]> chains = new ConcurrentDictionary<Type, Type[]>();
		static ConcurrentDictionary<Type, MemberInfo[]> reflectedMembers = new ConcurrentDictionary<Type, MemberInfo[]>();
		static ConcurrentDictionary<Type, Dictionary<int, MemberInfo>> tokenMembers = new ConcurrentDictionary<Type, Dictionary<int, MemberInfo>>();

		/// <summary>
		/// The classes of the type's hierarchy that declare a token map, the type's own first, in
		/// the order the maps hand unknown keys on.
		/// </summary>
		public static Type[] Chain(Type type)
		{
			return chains.GetOrAdd(type, t =>
			{
				var chain = new List<Type>();
				for(; t != null; t = t.BaseType)
				{
					if(TokenMap(t) != null)
						chain.Add(t);
				}
				return chain.ToArray();
			});
		}

		/// <summary>
		/// The token map as FastAccess finds it: int Name(FastTokenKey, int), static, non-public,
		/// declared on the type itself.
		/// </summary>
		static MethodInfo TokenMap(Type type)
		{
			return Array.Find(type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Static),
				m => m.ReturnType == typeof(int) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(FastTokenKey), typeof(int) }));
		}

		/// <summary>
		/// The position in the chain of the class whose code calls a base helper of that name:
		/// the class nearest to the root that declares a helper under the same name, since a call
		/// from any class below it lands on that helper and not on the root's; the object's own
		/// type when none does. The class the call means is the next one up, plus the level.
		/// </summary>
		public static int CallerIndex(Type[] chain, Type root, string helperName)
		{
			for(int i = chain.Length - 1; i > 0; i--)
			{
				if(chain[i] != root && chain[i].GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(m => m.Name == helperName))
					return i;
			}
			return 0;
		}

		/// <summary>
		/// Hands the token to the class at the given position of the chain with level 0: the
		/// root's own members are read here, and so are those of a class that implements only one
		/// side of IFastAccess (its token map still names them); any other class answers through
		/// its own IFastAccess implementation.
		/// </summary>
		public static object Reach(object instance, Type root, int index, int token, bool set, object value)
		{
			var chain = Chain(instance.GetType());
			if(index < 0 || index >= chain.Length)
				throw new FastAccessException(token);
			var type = chain[index];
			if(type == root)
				return Own(instance, type, token, set, value);
			var map = type.GetInterfaceMap(typeof(IFastAccess));
			var method = map.TargetMethods[Array.FindIndex(map.InterfaceMethods, m => m.Name == (set ? "SetFastValue" : "GetFastValue"))];
			if(method.DeclaringType != type)
				return Own(instance, type, token, set, value);
			try
			{
				return method.Invoke(instance, set ? new object[] { token, 0, value } : new object[] { token, 0 });
			}
			catch(TargetInvocationException e)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		/// <summary>
		/// Reads or writes the member of the class that its token map gives that token. Setting a
		/// member with no setter is ignored, as the generated maps do.
		/// </summary>
		public static object Own(object instance, Type type, int token, bool set, object value)
		{
			var members = tokenMembers.GetOrAdd(type, t =>
			{
				var map = TokenMap(t);
				var result = new Dictionary<int, MemberInfo>();
				foreach(var member in Members(t))
				{
					var found = (int)map.Invoke(null, new object[] { Key(t, member.Name), 0 }) & 0x00FFFFFF;
					if(found != 0)
						result[found] = member;
				}
				return result;
			});
			if(!members.TryGetValue(token, out var info))
				throw new FastAccessException(token);
			var field = info as FieldInfo;
			var property = info as PropertyInfo;
			if(!set)
				return field != null ? field.GetValue(instance) : property.GetValue(instance);
			if(field != null)
				field.SetValue(instance, value);
			else if(property.CanWrite)
				property.SetValue(instance, value);
			return null;
		}

		/// <summary>
		/// The fields and properties the class declares, in declaration order.
		/// </summary>
		public static MemberInfo[] Members(Type type)
		{
			return reflectedMembers.GetOrAdd(type, t =>
			{
				const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				return t.GetFields(flags).Where(f => !f.Name.Contains("k__BackingField")).Cast<MemberInfo>()
					.Concat(t.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0))
					.ToArray();
			});
		}

		/// <summary>
		/// The key FastAccess builds for a member of the class: "[module]namespace.type" and its name.
		/// </summary>
		public static FastTokenKey Key(Type type, string memberName)
		{
			return new FastTokenKey(string.Format("[{0}]{1}.{2}", type.Module.Name, type.Namespace, type.Name), memberName);
		}
	}
}
