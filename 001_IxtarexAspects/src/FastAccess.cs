using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ComponentModel;
using System.Reflection;

namespace Ixtarex.Aspects
{
    /// <summary>
    /// The fast access methods, if the member type is supported
    /// </summary>
    public static class FastAccess
    {
        /// <summary>
        /// Caches the lookup method per type, including a null result, so a type without one is
        /// reflected over only once.
        /// </summary>
        private static ConcurrentDictionary<Type, MethodInfo> getFastTokenMethods = new ConcurrentDictionary<Type, MethodInfo>();
        private static ConcurrentDictionary<TypeMemberInfo, int> fastTokens = new ConcurrentDictionary<TypeMemberInfo, int>();

        /// <summary>
        /// Internal key for getfasttoken
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>
        private static FastTokenKey GetFastTokenKey(MemberInfo member)
        {
            // Builds the key as "[module]namespace.type" plus the member name, for example
            // "[A.dll]N.C" and "X"; the declaring type is used, not the queried type.
            return new FastTokenKey(string.Format("[{0}]{1}.{2}", member.DeclaringType.Module.Name, member.DeclaringType.Namespace, member.DeclaringType.Name), member.Name);
        }

        /// <summary>
        /// Gets the fast token for a member of the type of the object, faster than using <see cref="FastAccess.GetFastToken(Type, MemberInfo)"/>
        /// </summary>
        /// <param name="fastAccess">The object which has support for fast access</param>
        /// <param name="member">The member for who to get the fast token</param>
        /// <returns>The fast token for the member of the specified type</returns>
        /// <remarks>
        /// <para>The member is checked in this order:</para>
        /// <para>
        /// - values marked with FastAccessAttribute in current class<br />
        /// - values marked with FastAccessAtttribute in current class parent hierarchy<br />
        /// - behavior and pointcuts
        /// </para>
        /// </remarks>
        public static int GetFastToken(this IFastAccess fastAccess, MemberInfo member)
        {
            // Uses the runtime type of the object, which may be a subclass of the member's
            // declaring type.
            return FastAccess.GetFastToken(fastAccess.GetType(), member);
        }

        /// <summary>
        /// Gets the fast value for the member, given it's fast access token and the value byte object
        /// </summary>
        /// <param name="fastAccess">The object that has support for fast access</param>
        /// <param name="token">The fast access member token</param>
        /// <returns>The value</returns>
        /// <exception cref="Ixtarex.Aspects.FastAccessException">Thrown if the member was not found.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown if level is out of range, range [byte.MinValue, byte.MaxValue]</exception>
        public static object GetFastValue(this IFastAccess fastAccess, int token)
        {
            // The low 24 bits carry the member token and the high 8 bits the level; an arithmetic
            // shift means a token with the top bit set yields a negative level.
            return fastAccess.GetFastValue(token & 0x00FFFFFF, token >> 24);
        }

        /// <summary>
        /// Sets the fast value for the member, given it's fast access token and the value byte object
        /// </summary>
        /// <param name="fastAccess">The object that has support for fast access</param>
        /// <param name="token">The fast access member token</param>
        /// <param name="value">The value to set the member to</param>
        /// <exception cref="Ixtarex.Aspects.FastAccessException">Thrown if the member was not found.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown if level is out of range, range [byte.MinValue, byte.MaxValue]</exception>
        public static void SetFastValue(this IFastAccess fastAccess, int token, object value)
        {
            // Splits the token the same way as GetFastValue, so both must stay in step with how
            // tokens are packed.
            fastAccess.SetFastValue(token & 0x00FFFFFF, token >> 24, value);
        }

        /// <summary>
        /// Gets the fast token for a member of a type, faster than calling <see cref="FastAccess.GetFastToken(IFastAccess, MemberInfo)"/>
        /// </summary>
        /// <param name="type">The type for who to get the fast token</param>
        /// <param name="member">The member for who to get the fast token</param>
        /// <returns>The fast token for the member of the specified type</returns>
        public static int GetFastToken(Type type, MemberInfo member)
        {
            // Keyed on the type and member together, so the same member asked through two
            // different types is cached twice.
            return fastTokens.GetOrAdd(new TypeMemberInfo(type, member), GetFastTokenInternal);
        }

        private static int GetFastTokenInternal(TypeMemberInfo info)
        {
            // A type without the generated lookup method, or a null result, gives token 0; that 0
            // is cached like any other token.
            return (int)(GetFastTokenMethod(info.Type)?.Invoke(null, new object[] { GetFastTokenKey(info.MemberInfo), 0 }) ?? 0);
        }

        private static MethodInfo GetFastTokenMethod(Type type)
        {
            return getFastTokenMethods.GetOrAdd(type, GetFastTokenMethodInternal);
        }

        private static MethodInfo GetFastTokenMethodInternal(Type type)
        {
            // The token map is found by its form, not its name (the generated maps carry several
            // names): the one non-public static method declared on the type itself as
            // int Name(FastTokenKey fastTokenKey, int level). It returns the member index with the
            // level in the top byte, or hands an unknown key to its base type's map with level + 1.
            // An inherited map on a base type is not found.
            return Array.Find(type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Static),
                m => m.ReturnType == typeof(int) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(FastTokenKey), typeof(int) }));
        }

        /// <summary>
        /// Compares Type and MemberInfo by reference equality, matching the instances reflection
        /// hands back.
        /// </summary>
        private struct TypeMemberInfo : IEquatable<TypeMemberInfo>
        {
            public TypeMemberInfo(Type type, MemberInfo memberInfo)
                : this()
            {
                Type = type;
                MemberInfo = memberInfo;
            }

            public Type Type { get; private set; }
            public MemberInfo MemberInfo { get; private set; }

            public bool Equals(TypeMemberInfo other)
            {
                return Type == other.Type && MemberInfo == other.MemberInfo;
            }

            public override int GetHashCode()
            {
                // Depends on both Type and MemberInfo being non-null; a default instance throws
                // here.
                return 17 * 23 + 23 * Type.GetHashCode() + MemberInfo.GetHashCode();
            }
        }
    }

    /// <summary>
    /// The key for getting fast member tokens.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public struct FastTokenKey
    {
        /// <summary>
        /// The full name of the type to which member belongs.
        /// </summary>
        public string TypeName;

        /// <summary>
        /// The name of the member (field or property)
        /// </summary>
        public string MemberName;

        /// <summary>
        /// Initializes a new instance of the <see cref="FastTokenKey"/> struct.
        /// </summary>
        /// <param name="typeName">Name of the type to which member belongs.</param>
        /// <param name="memberName">Name of the member.</param>
        public FastTokenKey(string typeName, string memberName)
        {
            this.TypeName = typeName;
            this.MemberName = memberName;
        }

        /// <summary>
        /// Returns a value indicating whether this instance is equal to another instance of <see cref="FastTokenKey"/>.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(FastTokenKey other)
        {
            // Compares names with ordinal string equality, so two types with the same module,
            // namespace and name produce equal keys.
            return TypeName == other.TypeName && MemberName == other.MemberName;
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            // Throws if either name is null; the multiplication wraps silently only because the
            // outer context is unchecked by default.
            return (unchecked(17 * 23) + TypeName.GetHashCode()) * 23 + MemberName.GetHashCode();
        }
    }
}
