using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Util
{
    /// <summary>
    /// Represents an invariant identifier for a System.Type.
    /// </summary>
    public struct TypeID : IEquatable<TypeID>
    {
        /// <summary>
        /// Represents a TypeID that is undefined.
        /// </summary>
        public static readonly TypeID Null = new TypeID();
        /// <summary>
        /// Type-to-ID and ID-to-Type maps are always written together by Add. Both are guarded by a
        /// lock on typeIDs.
        /// </summary>
        private static Dictionary<Type, TypeID> typeIDs = new Dictionary<Type, TypeID>();
        private static Dictionary<TypeID, Type> reverseTypeIDs = new Dictionary<TypeID, Type>();
        private static HashSet<Assembly> enabledAssemblies = new HashSet<Assembly>();

        /// <summary>
        /// Gets the integer value representing the TypeID.
        /// </summary>
        public readonly int Value;

        /// <summary>
        /// Gets the type arguments of a generic TypeID.
        /// </summary>
        public readonly List<TypeID> Arguments;

        /// <summary>
        /// Creates a non-generic TypeID out of an integer value.
        /// </summary>
        /// <param name="value">The value of the TypeID.</param>
        private TypeID(int value)
            : this(value, null)
        {
        }

        /// <summary>
        /// Creates a new generic TypeID out of an integer value and a list of type arguments.
        /// </summary>
        /// <param name="value">The value of the TypeID.</param>
        /// <param name="arguments">The type arguments.</param>
        private TypeID(int value, List<TypeID> arguments)
        {
            // The default value has Value zero and null Arguments. That is Null.
            Value = value;
            Arguments = arguments;
        }

        /// <summary>
        /// Creates a non-generic TypeID out of an integer value.
        /// </summary>
        /// <param name="value">The value of the TypeID.</param>
        public static TypeID FromValue(int value)
        {
            return new TypeID(value);
        }

        /// <summary>
        /// Creates a new generic TypeID out of an integer value and a list of type arguments.
        /// </summary>
        /// <param name="value">The value of the TypeID.</param>
        /// <param name="arguments">The type arguments.</param>
        public static TypeID FromValue(int value, List<TypeID> arguments)
        {
            return new TypeID(value, arguments);
        }

        /// <summary>
        /// Determines if this identifier equals another identifier.
        /// </summary>
        /// <param name="obj">The object to compare this TypeID with.</param>
        /// <returns>True if this is equal to obj.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is TypeID))
            {
                return false;
            }
            return Equals((TypeID)obj);
        }

        /// <summary>
        /// Determines if this identifier equals another identifier.
        /// </summary>
        /// <param name="other">The other TypeID we want to compare to.</param>
        /// <returns>True if both TypeIDs share the same Value and Arguments.</returns>
        public bool Equals(TypeID other)
        {
            if (Value != other.Value)
            {
                return false;
            }
            // Reference equality also covers both lists being null.
            if (Arguments == other.Arguments)
            {
                return true;
            }
            // A null list and an empty list are not equal here.
            if (Arguments == null || other.Arguments == null)
            {
                return false;
            }

            int count = Arguments.Count;
            if (count != other.Arguments.Count)
            {
                return false;
            }

            for (int i = 0; i < count; ++i)
            {
                if (!Arguments[i].Equals(other.Arguments[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a hash value computed from the Value and the Arguments.
        /// </summary>
        public override int GetHashCode()
        {
            // Mixes each argument's hash in order, so List<A,B> and List<B,A> usually hash
            // differently.
            HashSum hash = HashSum.ComputeHash(Value);
            int argumentCount = Arguments?.Count ?? 0;
            for (int i = 0; i < argumentCount; ++i)
            {
                hash.Append(new HashSum(Arguments[i].GetHashCode()));
            }
            return hash.Value;
        }

        /// <summary>
        /// Compares lhs to rhs.
        /// </summary>
        /// <param name="lhs">Left hand side.</param>
        /// <param name="rhs">Right hand side.</param>
        /// <returns>True if lhs equals rhs.</returns>
        public static bool operator ==(TypeID lhs, TypeID rhs)
        {
            return lhs.Equals(rhs);
        }

        /// <summary>
        /// Compares lhs to rhs.
        /// </summary>
        /// <param name="lhs">Left hand side.</param>
        /// <param name="rhs">Right hand side.</param>
        /// <returns>True if lhs is not equal to rhs.</returns>
        public static bool operator !=(TypeID lhs, TypeID rhs)
        {
            return !(lhs.Equals(rhs));
        }

        /// <summary>
        /// Determines if this TypeID is a generic TypeID.
        ///
        /// It does not have to be constructed.
        /// </summary>
        public bool IsGenericType
        {
            get
            {
                Type type = GetType(this, false);
                if (type == null)
                {
                    return false;
                }
                return MoreReflection.IsGenericType(type);
            }
        }

        /// <summary>
        /// Gets the TypeID of the generic type of this TypeID.
        ///
        /// This TypeID must be a generic type.
        /// </summary>
        public TypeID GetGenericTypeDefinition()
        {
            // Drops the arguments, because a definition's ID is its value with no arguments.
            return new TypeID(Value);
        }

        /// <summary>
        /// Gets the type arguments of this TypeID.
        ///
        /// This TypeID must be a generic constructed type.
        /// </summary>
        public List<TypeID> GetGenericArguments()
        {
            return Arguments;
        }

        /// <summary>
        /// Determines if this TypeID is a generic constructed type (for example, a typeID representing List<int>).
        /// </summary>
        public bool IsConstructedGenericType
        {
            get
            {
                return Arguments != null && Arguments.Count > 0;
            }
        }

        /// <summary>
        /// Creates a new TypeID out of this TypeID. This TypeID must be a generic TypeID, i.e. representing List<> or Dictionary<,>.
        /// </summary>
        /// <param name="arguments">The list of type arguments for the new TypeID.</param>
        /// <returns>The new TypeID created by making this TypeID generic with the specified list of type arguments.</returns>
        public TypeID MakeGenericType(List<TypeID> arguments)
        {
            // An empty list is accepted, but the result then reports IsConstructedGenericType as
            // false.
            if (arguments == null)
            {
                throw new ArgumentNullException();
            }
            if (IsConstructedGenericType)
            {
                throw new InvalidOperationException();
            }
            return new TypeID(Value, arguments);
        }

        /// <summary>
        /// Adds all the types contained by the specified assembly to the system.
        /// </summary>
        /// <param name="assembly">The assembly containing the types.</param>
        public static void EnableAssembly(Assembly assembly)
        {
            // The assembly is marked enabled only after all its types are added, so if GetTypes
            // throws it can be retried.
            lock (enabledAssemblies)
            {
                if (!enabledAssemblies.Contains(assembly))
                {
                    Type[] assemblyTypes = assembly.GetTypes();

                    for (int i = 0; i < assemblyTypes.Length; ++i)
                    {
                        EnableType(assemblyTypes[i], false);
                    }

                    enabledAssemblies.Add(assembly);
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, and so on two types whose names hash to the
        /// same value.
        /// </summary>
        private static void Add(Type type_, TypeID typeID)
        {
            typeIDs.Add(type_, typeID);
            reverseTypeIDs.Add(typeID, type_);
        }

        /// <summary>
        /// Adds a type to the type map.
        /// </summary>
        public static void EnableType(Type type, bool dependencies = true)
        {
            // Registers the type itself, then optionally its base type, interfaces and public
            // nested types, one level deep.
            GetFromType(type, true, false);

            // Calculates Dependencies
            if (dependencies)
            {
                if (MoreReflection.BaseType(type) != null)
                {
                    GetFromType(MoreReflection.BaseType(type), true, false);
                }

                foreach (Type ifaceType in type.GetInterfaces())
                {
                    GetFromType(ifaceType, true, false);
                }

                foreach (Type subType in type.GetNestedTypes())
                {
                    GetFromType(subType, true, false);
                }
            }
        }

        /// <summary>
        /// Returns the TypeID associated with a Type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="throwOnFail">If false, and no typeID corresponding to the type is found, Null is returned. Otherwise, an exception is thrown in this case.</param>
        /// <returns>The type's typeID.</returns>
        /// <exception cref="System.InvalidOperationException">The Type does not have a corresponding TypeID. Call EnableType or EnableAssembly to enable the Type or its containing assembly first.</exception>
        public static TypeID FromType(Type type, bool throwOnFail = true)
        {
            return GetFromType(type, false, throwOnFail);
        }

        /// <summary>
        /// The lock is taken again by the recursive calls for generic parts; Monitor allows reentry
        /// on the same thread.
        /// </summary>
        private static TypeID GetFromType(Type type, bool create, bool throwOnFail)
        {
            lock (typeIDs)
            {
                // Null types always have the TypeID Null
                if (type == null)
                {
                    return Null;
                }

                // Try and look up the path in the type registry.
                TypeID typeID;
                if (typeIDs.TryGetValue(type, out typeID))
                {
                    return typeID;
                }

                // A constructed generic type's ID comes from its definition plus its arguments, so
                // List<int> needs List<> and int to be enabled or created.
                if (type.IsConstructedGenericType)
                {
                    // Generic cases. Resolve by considering the equivalent generic type definition
                    // and adding the arguments
                    TypeID definition = GetFromType(type.GetGenericTypeDefinition(), create, throwOnFail);

                    if (definition == Null)
                    {
                        return Null;
                    }

                    // When throwOnFail is set, an unknown argument throws here and the Null check
                    // is not reached.
                    List<TypeID> arguments = type.GetGenericArguments().Select((x) => GetFromType(x, create, throwOnFail)).ToList();

                    if (arguments.Any((x) => (x == Null)))
                    {
                        return Null;
                    }

                    typeID = definition.MakeGenericType(arguments);

                    // Caches the constructed type, so later lookups skip the recursion.
                    Add(type, typeID);
                    return typeID;
                }
                else
                {
                    if (create)
                    {
                        // The ID is a hash of the short assembly-qualified name, so it stays the
                        // same across runs for the same name.
                        typeID = new TypeID(HashSum.ComputeHash(type.GetShortAssemblyQualifiedName()).Value);

                        Add(type, typeID);

                        return typeID;
                    }
                    if (throwOnFail)
                    {
                        throw new InvalidOperationException("Can't find TypeID for this Type. To fix this, enable this Type via EnableType or EnableAssembly.");
                    }

                    return Null;
                }
            }
        }

        /// <summary>
        /// Returns the Type associated with a TypeID.
        /// </summary>
        /// <param name="typeID">The TypeID.</param>
        /// <param name="throwOnFail">If false and no Type associated with this TypeID is found, null is returned. Otherwise, an exception is thrown in this case.</param>
        /// <returns>The Type associated with this TypeID.</returns>
        /// <exception cref="System.InvalidOperationException">There is no Type associated with the TypeID. Call EnableType or EnableAssembly before to enable the containing type or assembly.</exception>
        public static Type GetType(TypeID typeID, bool throwOnFail = true)
        {
            // Same lock as GetFromType, so the two directions stay consistent with each other.
            lock (typeIDs)
            {
                // Null TypeIDs always have null type.
                if (typeID == Null)
                {
                    return null;
                }

                // Lookup the TypeID-to-Type map
                Type type_;
                if (reverseTypeIDs.TryGetValue(typeID, out type_))
                {
                    return type_;
                }

                // Rebuilds the Type from the definition and the arguments, then caches it under
                // this ID.
                if (typeID.IsConstructedGenericType)
                {
                    // Generic constructed types. This is resolved by taking the generic type definition and instantiating it
                    // using the list of type arguments given by the TypeID.
                    Type definition = GetType(typeID.GetGenericTypeDefinition(), throwOnFail);
                    if (definition == null)
                    {
                        return null;
                    }

                    Type[] arguments = typeID.GetGenericArguments().Select((x) => GetType(x, throwOnFail)).ToArray();
                    if (arguments.Any((x) => (x == null)))
                    {
                        return null;
                    }
                    type_ = definition.MakeGenericType(arguments);

                    Add(type_, typeID);
                    return type_;
                }
                else
                {
                    if (throwOnFail)
                    {
                        throw new InvalidOperationException("Can't find Type for this TypeID. To fix this, enable the Type via EnableType or EnableAssembly.");
                    }

                    return null;
                }
            }
        }
    }
}
