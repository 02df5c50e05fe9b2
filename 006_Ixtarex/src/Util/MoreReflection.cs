using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.IO; 
using Ixtarex.Aspects;

namespace Ixtarex.Util
{
    /// <summary>
    /// LD ADT library reflection wrapper because PCL doesn't support reflection and iOS compilation
    /// </summary>
    public static class MoreReflection
    {
        /// <summary>
        /// Converts to int32.
        /// </summary>
        /// <returns>Returning an int32</returns>
        /// <param name="value">The object to be converted</param>
        public static int ToInt32(object value)
        {
            // Uses the invariant culture so a numeric string parses the same way on every machine,
            // whatever the user's regional settings; a string like "1,5" is not read with a local
            // decimal comma. A null value gives 0, and a value outside the int range throws
            // OverflowException instead of wrapping.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts to int32.
        /// </summary>
        /// <returns>Returning an int32</returns>
        /// <param name="value">The object to be converted</param>
        /// <param name="provider">The culture-specific formatting information</param>
        public static int ToInt32(object value, IFormatProvider provider)
        {
            // The caller picks the culture here; passing null makes Convert fall back to the
            // current thread culture, so results can then differ between machines.
            return Convert.ToInt32(value, provider);
        }

        /// <summary>
        /// Interns the string to be stored in the intern pool.
        /// </summary>
        /// <returns>the interned string</returns>
        /// <param name="str">the string to be interned</param>
        public static string Intern(string str)
        {
            // Interned strings stay in the pool for the lifetime of the process, so interning many
            // distinct strings keeps all of them alive.
            return String.Intern(str);
        }

        /// <summary>
        /// If the caller is not provided by caller, this function will provide the caller
        /// </summary>
        /// <returns>the caller.</returns>
        /// <param name="member">the caller, if not manually provided, the default is provided depending of the caller itselft, because it is an attribute [CallerMemberName]</param>
        public static string GetCaller([CallerMemberName] string member = "")
        {
            // The compiler fills in the name of the calling member only when the argument is left
            // out; passing any explicit value, even the empty string, returns that value
            // unchanged.
            return member;
        }

        #region WindowsFacadeReflection

        /// <summary>
        /// Clones an existing list of strings.
        /// </summary>
        /// <returns>The list clone containing the expected strings.</returns>
        /// <param name="instance">Instance, the extended class reference: List of strings</param>
        public static List<string> CloneStringList(this List<string> instance)
        {
            // This is a shallow copy: the new list has its own slots, so adding or removing
            // entries does not affect the source, but null entries are copied as they are. A null
            // instance throws.
            return new List<string>(instance);
        }

        /// <summary>
        /// Write bytes to a buffer, for better reading and usage of a FileStream / NetworkStream.
        /// </summary>
        /// <returns>The buffered stream.</returns>
        /// <param name="stream">Stream to buffer.</param>
        /// <param name="bufferSize">defines the buffer size for the, for example, File stream.</param>
        public static BufferedStream BufferStream(Stream stream, int bufferSize)
        {
            // The buffered stream wraps the given stream and closes it when it is disposed.
            // Written bytes stay in the buffer until Flush or Dispose, so skipping both can lose
            // data. A bufferSize of zero or less throws.
            return new BufferedStream(stream, bufferSize);
        }

        /// <summary>
        ///  Write bytes to a buffer, for better reading and usage of a FileStream / NetworkStream.
        /// </summary>
        /// <returns>The buffered stream.</returns>
        /// <param name="stream">Stream to buffer.</param>
        public static BufferedStream BufferStream(Stream stream)
        {
            // Uses the default buffer size of BufferedStream; the same close and flush rules as
            // the overload above apply.
            return new BufferedStream(stream);
        }

        /// <summary>
        /// Gets the delegate method where this delegate should be.
        /// </summary>
        /// <returns>The method info where this delegate is implemented</returns>
        /// <param name="instance">Instance, the extending class reference: Delegate</param>
        public static MethodInfo GetMethod(this Delegate instance)
        {
            // For a delegate with several targets in its invocation list, only the method of the
            // last one is returned.
            return instance.Method;
        }

        /// <summary>
        /// Gets the current thread, to know in which one we are in.
        /// </summary>
        /// <returns>The unique ID of the current thread.</returns>
        public static int GetCurrentThreadID()
        {
            return Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Creates a new multothreading element, where we first specify the work we would like to be done 
        /// </summary>
        /// <returns>New multithreading element, a thread.</returns>
        /// <param name="action">The action wanted to be done by the thread, as a delegate.</param>
        public static Thread CreateNewMultothreadingElement(ThreadStart action)
        {
            // The thread is created but not started, and is a foreground thread by default, so the
            // process keeps running until it ends unless IsBackground is set before Start.
            return new Thread(action);
        }

        /// <summary>
        /// Creates a new list of multithreading tasks / threads.
        /// </summary>
        /// <returns>The new queue of multithreading tasks / threads.</returns>
        public static List<Thread> CreateNewMultithreadingList()
        {
            return new List<Thread>();
        }

        /// <summary>
        /// If the socket is not supported, we make an extension that exists in Portable library.
        /// </summary>
        /// <returns>The exception value it gets accepted, just to compile the code</returns>
        public static Exception SocketNotSupportedExtension()
        {
            // Always returns the exception object without throwing it; the caller has to throw it.
            // 10044 is the Winsock error code for a socket type that is not supported.
            return new SocketException(10044);
        }

        /// <summary>
        /// Creates a new instance of Regex class.
        /// </summary>
        /// <returns>The regex instance.</returns>
        /// <param name="pattern">Pattern.</param>
        /// <remarks>This method exists in the portable library and not in Windows library</remarks>
        public static Regex CreateRegexNewInstance(string pattern)
        {
            // RegexOptions.Compiled makes construction slower and each instance keeps its own
            // compiled code, so build an instance once and reuse it instead of creating one per
            // match.
            return new Regex(pattern, RegexOptions.Compiled);
        }

        /// <summary>
        /// Equals the specified instance & param1: string.
        /// </summary>
        /// <returns>true or false</returns>
        /// <param name="instance">Instance, the extended class reference: string</param>
        /// <param name="param1">Param1, the string we want to compare</param>
        public static bool Equals(this string instance, string param1)
        {
            // Calls on a string variable bind to this overload only through static-call syntax,
            // because instance methods always win over extension methods. The comparison ignores
            // case and uses the invariant culture, not an ordinal match.
            return instance.Equals(param1, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Gets the last index of a character or string passed.
        /// </summary>
        /// <returns>The last zero-based index of the string</returns>
        /// <param name="instance">Instance, the extended class reference: string</param>
        /// <param name="param1">character or string we want to compare, with the instance one.</param>
        public static int LastIndexOf(this string instance, string param1)
        {
            // Also only reachable through static-call syntax, since string already has an instance
            // LastIndexOf(string). Returns -1 when param1 is not found, with case and culture
            // rules the same as Equals above.
            return instance.LastIndexOf(param1, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Determines whether a Type object represents a type that contains unresolved generic type parameters.
        /// </summary>
        /// <returns><c>true</c> if type contains unresolved generic type parameters.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsGenericType(this Type type)
        {
            // This is true for both open and closed generic types, for example List<> and
            // List<int>; IsGenericTypeDefinition below is true only for the open form.
            return type.IsGenericType;
        }

        /// <summary>
        /// Determines whether this instance is generic type definition.
        /// </summary>
        /// <returns><c>true</c> if this instance is generic type definition; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsGenericTypeDefinition(this Type type)
        {
            return type.IsGenericTypeDefinition;
        }

        /// <summary>
        /// Determines whether the type is a value type
        /// </summary>
        /// <returns><c>true</c> if this instance is value type; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsValueType(this Type type)
        {
            return type.IsValueType;
        }

        /// <summary>
        /// Determines whether this instance is an enumeration.
        /// </summary>
        /// <returns><c>true</c> if this instance is enumeration; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsEnum(this Type type)
        {
            return type.IsEnum;
        }

        /// <summary>
        /// Gets the assembly of the current type.
        /// </summary>
        /// <returns>The assembly information.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static Assembly Assembly(this Type type)
        {
            return type.Assembly;
        }
        /// <summary>
        /// Determines whether this instance is primitive type.
        /// </summary>
        /// <returns><c>true</c> if this instance is primitive type; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsPrimitive(this Type type)
        {
            return type.IsPrimitive;
        }

        /// <summary>
        /// Determines whether the specified type is an interface.
        /// </summary>
        /// <returns><c>true</c> if this instance is an interface; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsInterface(this Type type)
        {
            return type.IsInterface;
        }

        /// <summary>
        /// Determines whether this instance is abstract.
        /// </summary>
        /// <returns><c>true</c> if this instance is abstract; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsAbstract(this Type type)
        {
            return type.IsAbstract;
        }

        /// <summary>
        /// Gets or sets the customs attributes of this type: on top of each class, before Class declaration.
        /// </summary>
        /// <returns>Customs attribute data.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static IEnumerable<CustomAttributeData> CustomAttributes(this Type type)
        {
            return type.CustomAttributes;
        }

        /// <summary>
        /// Gets or sets the base type, the type derived.
        /// </summary>
        /// <returns>The base type.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static Type BaseType(this Type type)
        {
            return type.BaseType;
        }

        /// <summary>
        /// Gets the type code associated with a Type object.
        /// </summary>
        /// <returns>The code associated with this type: on the object, in this case</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static TypeCode GetTypeCode(this Type type)
        {
            // Enums report the TypeCode of their underlying integer type; a null type gives
            // TypeCode.Empty.
            return Type.GetTypeCode(type);
        }

        /// <summary>
        /// Determines whether this method is asynchronous method. Just a basic cast for Windows library.
        /// </summary>
        /// <returns><c>true</c> if this instance is asynchronous method; otherwise, <c>false</c>.</returns>
        /// <param name="methodInfo">Instance, the extending class reference: MethodInfo</param>
        public static bool IsAsyncMethod(this MethodInfo methodInfo)
        {
            // Only methods declared with the async keyword carry AsyncStateMachineAttribute; a
            // method that just returns a Task without async gives false.
            return methodInfo.GetCustomAttribute(typeof(AsyncStateMachineAttribute)) is AsyncStateMachineAttribute;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is emit supported.
        /// </summary>
        /// <value><c>true</c> if this instance is emit supported; otherwise, <c>false</c>.</value>
        public static bool IsEmitSupported { get; private set; }

        #endregion

        #region MethodInfo

        /// <summary>
        /// Gets the current full method name.
        /// </summary>
        /// <returns>The current full method name.</returns>
        /// <param name="methodBase">Method base, the extended class reference: MethodBase</param>
        public static string GetCurrentFullMethodName(this MethodBase methodBase)
        {
            // Uses ReflectedType, the type the MethodBase was obtained through, which can differ
            // from the declaring type. Example output: "Ns.Foo.Bar(System.Int32 x,System.String
            // s)".
            return string.Format("{0}.{1}({2})",
                methodBase.ReflectedType.FullName,
                methodBase.Name,
                string.Join(",", methodBase.GetParameters()
                    .Select(o => string.Format("{0} {1}", o.ParameterType, o.Name))
                    .ToArray()));
        }

        /// <summary>
        /// Gets the method info for a specific type, from the cache since it is a consuming task.
        /// </summary>
        /// <returns>IEnumerable of Method Info</returns>
        /// <param name="type">Type, specified in the method for the reflection</param>
        /// <param name="bindingFlags">Binding flags, see specification</param>
        public static IEnumerable<MethodInfo> GetMethodInfos(this Type type, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
        {
            // Without DeclaredOnly, methods from the base chain are yielded first, base-most type
            // first, and this type's own methods come last. Because each level's flags include
            // Public, overridden virtual methods can appear once per level of the hierarchy.
            if ((bindingFlags & BindingFlags.DeclaredOnly) == 0)
            {
                // Recursion stops at object (whose BaseType is null), and for interfaces right
                // away, since interfaces have no base type.
                if (type.BaseType() != null)
                {
                    foreach (var method in type.BaseType().GetMethodInfos(bindingFlags))
                    {
                        yield return method;
                    }
                }
            }

            // The returned list is the cached instance shared by every caller; it is enumerated
            // here and never handed out to be changed.
            foreach (var method in type.GetDeclaredMethodInfos(bindingFlags))
            {
                yield return method;
            }
        }

        /// <summary>
        /// Cache the methods info of a method used in the reflection, and store it.
        /// </summary>
        struct TypeAndBindingFlags : IEquatable<TypeAndBindingFlags>
        {
            /// <summary>
            /// Used as a cache key, so Type and BindingFlags must not change after the key is
            /// stored in a dictionary, or lookups with it will no longer find the entry.
            /// </summary>
            public Type Type;
            public BindingFlags BindingFlags;

            public bool Equals(TypeAndBindingFlags other)
            {
                return Type == other.Type && BindingFlags == other.BindingFlags;
            }

            public override bool Equals(object obj)
            {
                return obj != null && obj is TypeAndBindingFlags && Equals((TypeAndBindingFlags)obj);
            }

            public override int GetHashCode()
            {
                // Mixes the type hash with the flags; for example, a type hash of 10 with flags 20
                // gives 391 + 230 + 20 = 641. Arithmetic overflow wraps around silently in the
                // default unchecked context. A null Type throws here.
                return 391 + (23 * Type.GetHashCode()) + (int)BindingFlags;
            }
        }

        /// <summary>
        /// Shared across threads. Under concurrent GetOrAdd the factory can run more than once for
        /// the same key, but only one of the resulting lists is stored and returned to everyone.
        /// </summary>
        private static ConcurrentDictionary<TypeAndBindingFlags, List<MethodInfo>> methodsCache = new ConcurrentDictionary<TypeAndBindingFlags, List<MethodInfo>>();

        private static IEnumerable<MethodInfo> GetDeclaredMethodInfos(this Type type, BindingFlags bindingFlags)
        {
            // Forces DeclaredOnly so each cache entry holds only the members declared on one type;
            // inherited members are supplied by walking the base chain in GetMethodInfos.
            bindingFlags |= BindingFlags.DeclaredOnly;

            var key = new TypeAndBindingFlags { Type = type, BindingFlags = bindingFlags };

            return methodsCache.GetOrAdd(key, FindMethods);
        }        

        /// <summary>
        /// Builds a fresh list so that the cached value does not depend on an array returned by
        /// reflection.
        /// </summary>
        private static List<MethodInfo> FindMethods(TypeAndBindingFlags x)
        {
            var results = new List<MethodInfo>();
            foreach (var method in x.Type.GetMethods(x.BindingFlags))
            {
                results.Add(method);
            }

            return results;
        }
        #endregion

        #region Reflection Fields

        /// <summary>
        /// Cache the fields or properties info of a type, stored it for future use.
        /// </summary>
        class FieldOrPropertyCacheForType
        {
            /// <summary>
            /// Holds base members first, then this type's own members. Each group is sorted by
            /// name, but the list as a whole is not, so order here reflects the hierarchy.
            /// </summary>
            public List<FieldOrPropertyInfo> AllProperties { get; private set; } = new List<FieldOrPropertyInfo>();
            /// <summary>
            /// Keyed by exact case-sensitive name. When a base member and an own member share a
            /// name, the base member is the one kept.
            /// </summary>
            public Dictionary<string, FieldOrPropertyInfo> PropertyByName { get; private set; } = new Dictionary<string, FieldOrPropertyInfo>();
        }
        /// <summary>
        /// Shared across threads; the generator can run more than once for the same key under a
        /// race, and only one result is kept.
        /// </summary>
        private static ConcurrentDictionary<TypeAndBindingFlags, FieldOrPropertyCacheForType> fieldOrPropertiesCache = new ConcurrentDictionary<TypeAndBindingFlags, FieldOrPropertyCacheForType>();
        /// <summary>
        /// The delegate is stored once in a field so each GetOrAdd call does not allocate a new
        /// delegate for the method group.
        /// </summary>
        private static Func<TypeAndBindingFlags, FieldOrPropertyCacheForType> fieldOrPropertyGenerator = GenerateFieldOrProperties;

        private static FieldOrPropertyCacheForType GenerateFieldOrProperties(TypeAndBindingFlags typeAndBinding)
        {
            var result = new FieldOrPropertyCacheForType();

            var type = typeAndBinding.Type;

            // Append all base type first (in order to initialize index), unless DeclaredOnly is specified
            if ((typeAndBinding.BindingFlags & BindingFlags.DeclaredOnly) == 0)
            {
                var baseType = BaseType(type);
                if (baseType != null)
                {
                    // Set new DeclaringType for new properties
                    typeAndBinding.Type = baseType;
                    // Recurses through the cache, so every base type gets its own entry, built
                    // once and reused by all types that derive from it.
                    var baseFieldsOrProperties = GetFieldsOrProperties(typeAndBinding);

                    // Base entries are recreated with the derived type, so the fast-access token
                    // is looked up for this type and not for the base type.
                    result.AllProperties.AddRange(baseFieldsOrProperties.AllProperties.Select(x => RecreateFieldOrPropertyInfoWithType(x, type)));
                    foreach (var entry in baseFieldsOrProperties.PropertyByName)
                    {
                        // Each member is recreated a second time here, so AllProperties and
                        // PropertyByName hold different wrapper objects for the same member.
                        result.PropertyByName[entry.Key] = RecreateFieldOrPropertyInfoWithType(entry.Value, type);
                    }

                    // restore Binding
                    typeAndBinding.Type = type;
                }
            }

            var ownFields = GenerateDeclaredFieldOrProperties(typeAndBinding);

            // append them after the base one
            result.AllProperties.AddRange(ownFields);

            // own properties are only added by name when no base one already uses that name
            foreach (var ownField in ownFields)
            {
                // A matching name means an inherited member is already in the map, so an own
                // member that hides it with the same name is not reachable through PropertyByName;
                // it can only be found in AllProperties.
                if (!result.PropertyByName.ContainsKey(ownField.Name))
                {
                    result.PropertyByName[ownField.Name] = ownField;
                }
            }

            return result;
        }

        private static FieldOrPropertyInfo RecreateFieldOrPropertyInfoWithType(FieldOrPropertyInfo info, Type type)
        {
            var memberInfo = info.MemberInfo;
            // Any MemberInfo that is neither a FieldInfo nor a PropertyInfo maps to null.
            if (memberInfo is FieldInfo)
                return FieldOrPropertyInfo.Create(type, memberInfo as FieldInfo);
            if (memberInfo is PropertyInfo)
                return FieldOrPropertyInfo.Create(type, memberInfo as PropertyInfo);
            return null;
        }

        private static List<FieldOrPropertyInfo> GenerateDeclaredFieldOrProperties(TypeAndBindingFlags typeAndBinding)
        {
            // Only members declared on this type are collected here; inherited ones are added by
            // the caller.
            typeAndBinding.BindingFlags |= BindingFlags.DeclaredOnly;

            // Ordering is not necessarily the same, so make sure we sort all at the end
            var fields = typeAndBinding.Type.GetFields(typeAndBinding.BindingFlags).Select(field => FieldOrPropertyInfo.Create(typeAndBinding.Type, field)); // get fields 
            // Indexed properties are left out because they cannot be read or written without index
            // arguments.
            var properties = typeAndBinding.Type.GetProperties(typeAndBinding.BindingFlags).Where(prop => prop.GetIndexParameters().Length == 0).Select(prop => FieldOrPropertyInfo.Create(typeAndBinding.Type, prop));

            // Sorting by name gives a stable order between runs; a field and a property with the
            // same name sort next to each other.
            return fields.Concat(properties).OrderBy(prop => prop.Name).ToList();
        }

        private static FieldOrPropertyCacheForType GetFieldsOrProperties(TypeAndBindingFlags typeAndBinding)
        {
            // Populates the cache on demand; the recursive calls for base types go through this
            // same method.
            return fieldOrPropertiesCache.GetOrAdd(typeAndBinding, fieldOrPropertyGenerator);
        }

        /// <summary>
        /// Gets the field or properties info of a type, from the cache since it is a consuming task.
        /// </summary>
        /// <returns>IEnumerable of the FieldOrProperty Info</returns>
        /// <param name="type">Type, specified on the method</param>
        /// <param name="bindingFlags">Binding flags, see specification</param>
        /// <summary>
        /// The name and value of each member of the object that has a fast-access token.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, object>> GetFastValues(IFastAccess instance)
        {
            foreach (var member in instance.GetType().GetFieldsOrProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                int token = instance.GetFastToken(member.MemberInfo);
                if (token != 0)
                    yield return new KeyValuePair<string, object>(member.Name, instance.GetFastValue(token));
            }
        }

        public static IEnumerable<FieldOrPropertyInfo> GetFieldsOrProperties(this Type type, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
        {
            return GetFieldsOrProperties(new TypeAndBindingFlags { Type = type, BindingFlags = bindingFlags }).AllProperties;
        }

        /// <summary>
        /// Gets the field or properties info of a type based on its name, from the cache since it is a consuming task.
        /// </summary>
        /// <returns>The field or first property.</returns>
        /// <param name="type">Type, specified on the method</param>
        /// <param name="name">Name, the name we want to find</param>
        /// <param name="bindingFlags">Binding flags.</param>
        public static FieldOrPropertyInfo GetFieldOrProperty(this Type type, string name, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
        {
            FieldOrPropertyInfo result;
            // When the name is not found, result stays at its default and null is returned.
            GetFieldsOrProperties(new TypeAndBindingFlags { Type = type, BindingFlags = bindingFlags }).PropertyByName.TryGetValue(name, out result);
            return result;
        }

        #endregion

        #region Inheritance

        /// <summary>
        /// Determines whether this one type inherits from another type
        /// </summary>
        /// <returns><c>true</c> if this instance 1 inherits from instance2; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type.</param>
        /// <param name="baseType">Base type.</param>
        public static bool InheritsFrom(this Type type, Type baseType)
        {
            // True when the two types are the same. For an interface passed as baseType this
            // returns false, because IsSubclassOf does not look at interfaces; use
            // ImplementsInterface for that.
            return (type == baseType) || type.IsSubclassOf(baseType);
        }

        #region ImplementsInterfaceManagement

        /// <summary>
        /// Determines whether this type implements an interface stocked as a string 
        /// </summary>
        /// <returns><c>true</c> if this instance implementating interface name; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type.</param>
        /// <param name="interfaceName">Interface name.</param>
        public static bool ImplementsInterface(this Type type, string interfaceName)
        {
            // Type.GetType needs an assembly-qualified name unless the interface lives in mscorlib
            // or in the calling assembly. If it returns null, the IsAssignableFrom call that
            // follows throws.
            return type.ImplementsInterface(Type.GetType(interfaceName));
        }

        /// <summary>
        /// Determines whether type has the specified attribute.
        /// </summary>
        /// <returns><c>true</c> if this instance has attribute the specified attribute; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type.</param>
        /// <param name="attribute">Attribute.</param>
        public static bool HasAttribute(this Type type, string attribute)
        {
            // This compares the values of the named arguments on each attribute, not the attribute
            // type names. A named argument whose value is null throws on ToString.
            return type.CustomAttributes().Any(c => c.NamedArguments.Any(a => a.TypedValue.Value.ToString() == attribute));
        }

        /// <summary>
        /// Determines whether the attribute info has the specified attribute.
        /// </summary>
        /// <returns><c>true</c> if this instance has attribute the specified type; otherwise, <c>false</c>.</returns>
        /// <param name="info">Info.</param>
        /// <param name="attribute">Attribute.</param>
        public static bool HasAttributeOfType(this MemberInfo info, Type attribute)
        {
            // Only exact type matches count; attributes of a derived attribute type are not
            // matched.
            return info.CustomAttributes.Any(c => c.AttributeType == attribute);
        }

        /// <summary>
        /// Determines whether the attribute info has the specified attribute.
        /// </summary>
        /// <returns><c>true</c> if this instance has attribute the specified type; otherwise, <c>false</c>.</returns>
        /// <param name="info">Info.</param>
        /// <param name="attribute">Attribute.</param>
        public static bool HasAttribute(this MemberInfo info, string attribute)
        {
            // Same rule as the Type overload: it matches named-argument values, not attribute
            // names.
            return info.CustomAttributes.Any(c => c.NamedArguments.Any(a => a.TypedValue.Value.ToString() == attribute));
        }

        /// <summary>
        /// Determines whether this type implements an specific interface
        /// </summary>
        /// <returns><c>true</c> if this instance implementating interface name; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type.</param>
        /// <param name="interfaceType">Interface type.</param>
        public static bool ImplementsInterface(this Type type, Type interfaceType)
        {
            // Also true when type equals interfaceType, and for any base class or other assignable
            // type, so the second argument does not have to be an interface.
            return interfaceType.IsAssignableFrom(type);
        }

        #endregion

        #region SearchType

        /// <summary>
        /// Determines whether this instance is numeric, since there are some type we forgot here, a shorter function was created.
        /// </summary>
        /// <returns><c>true</c> if this instance is numeric type; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsNumeric(this Type type)
        {
            // decimal is not counted as numeric, and char is, because IsIntegral includes it.
            return type.IsIntegral() || type.IsFloatingPoint();
        }

        /// <summary>
        /// Determines whether this instance is integral.
        /// </summary>
        /// <returns><c>true</c> if this instance is integral; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsIntegral(this Type type)
        {
            // Nullable forms such as int? are not matched; only the exact primitive types are.
            return type == typeof(sbyte)
                || type == typeof(byte)
                || type == typeof(char)
                || type == typeof(short)
                || type == typeof(ushort)
                || type == typeof(int)
                || type == typeof(uint)
                || type == typeof(long)
                || type == typeof(ulong);
        }

        /// <summary>
        /// Determines whether this instance is floating point.
        /// </summary>
        /// <returns><c>true</c> if this instance is floating point; otherwise, <c>false</c>.</returns>
        /// <param name="type">Type, the extending class reference: Type</param>
        public static bool IsFloatingPoint(this Type type)
        {
            // decimal is not included here.
            return type == typeof(float) || type == typeof(double);
        }

        #endregion

        #endregion

        #region GetType

        /// <summary>
        /// Shared across threads. Each name is computed once per type and then reused for the rest
        /// of the process lifetime.
        /// </summary>
        private static ConcurrentDictionary<Type, string> shortAssemblyQualifiedName = new ConcurrentDictionary<Type, string>();
        private static Func<Type, string> getShortAssemblyQualifiedName = type =>
        {
            // Types from the core library get no assembly suffix; all other types are written
            // with their short assembly name.
            var intAssembly = typeof(int).Assembly();
            var needsAssebmlyName = type.Assembly() != intAssembly;

            return type.GetShortAssemblyQualifiedName(needsAssebmlyName);
        };

        /// <summary>
        /// Gets a short assembly qualified name, for serialization and deserialization purpose, not inclunding a Class Void.
        /// </summary>
        /// <returns>The short assembly qualified name</returns>
        /// <param name="type">Type we want to get it only</param>
        public static string GetShortAssemblyQualifiedName(this Type type)
        {
            // The cached name for the top-level type decides whether the assembly suffix is
            // written; generic arguments each look up their own cached rule.
            return shortAssemblyQualifiedName.GetOrAdd(type, getShortAssemblyQualifiedName);
        }

        /// <summary>
        /// Gets a short assembly qualified name, for serialization and deserialization purpose, including a class void.
        /// </summary>
        /// <returns>The short assembly qualified name(as a string)</returns>
        /// <param name="type">Specified type.</param>
        /// <param name="assembly">If set to <c>true</c> whether there is an assembly reference or not.</param>
        private static string GetShortAssemblyQualifiedName(this Type type, bool assembly)
        {
            // Nested types use "+" after the containing type's name, for example "Ns.Outer+Inner".
            // The containing type is always written without an assembly part, because the nested
            // type adds its own suffix.
            string name = type.DeclaringType != null ? type.DeclaringType.GetShortAssemblyQualifiedName(false) + "+" + type.Name : type.Namespace + "." + type.Name;

            // Each generic argument is wrapped in brackets, for example
            // "Ns.Box`1[[System.Int32]],Asm". Open generic definitions get no argument list.
            if (type.IsConstructedGenericType)
                name = name + "[" + string.Join(",", type.GetGenericArguments().Select(t => "[" + t.GetShortAssemblyQualifiedName() + "]")) + "]";

            // Only the simple assembly name is added, with no version, culture or public key
            // token, so loading resolves against whichever assembly with that name is available.
            if (assembly)
                name = name + "," + type.Assembly().GetName().Name;

            return name;
        }

        /// <summary>
        /// Failed lookups are cached as well, so a name that did not resolve keeps returning null
        /// even after an assembly that contains it is loaded later.
        /// </summary>
        private static ConcurrentDictionary<string, Type> getTypeCache = new ConcurrentDictionary<string, Type>();

        /// <summary>
        /// Gets the type based on the type name to search for
        /// </summary>
        /// <returns>The type, if it is one specific type</returns>
        /// <param name="typeName">Type name, the searched type by its name</param>
        public static Type GetType(string typeName)
        {
            // The single-argument Type.GetType returns null instead of throwing when the type is
            // not found.
            return getTypeCache.GetOrAdd(typeName, Type.GetType);
        }

        /// <summary>
        /// Gets the type identifier of a certain type.
        /// </summary>
        /// <returns>Type identifier, the identifier associated to the current type</returns>
        /// <param name="type">Type, reference to where we want to extending class</param>
        public static TypeID GetTypeID(this Type type)
        {
            // The meaning of the true argument is defined by TypeID.FromType.
            return TypeID.FromType(type, true);
        }

        /// <summary>
        /// Gets the type from the type indentifier.
        /// </summary>
        /// <returns>The type from the type identifier</returns>
        /// <param name="typeID">Type identifier, the class that contains the string and assembly, nothing else</param>
        public static Type GetType(TypeID typeID)
        {
            return TypeID.GetType(typeID, true);
        }

        #endregion

        #region Application

        /// <summary>
        /// All of the assemblies in the application.
        /// </summary>
        public static List<Assembly> AllAssemblies = null;

        /// <summary>
        /// Populates the list of load assemblies.
        /// </summary>
        private static void PopulateList()
        {
            // This takes a snapshot; assemblies loaded after this call are not added to the list
            // later.
            var assemblyArray = AppDomain.CurrentDomain.GetAssemblies();
            // Any earlier list is replaced rather than added to.
            MoreReflection.AllAssemblies = new List<Assembly>();
            // The body runs on several threads at once, so every Add has to happen inside the
            // lock, and the order of the resulting list is not fixed.
            Parallel.ForEach(assemblyArray, (assembly) =>
                        {
                            string nameString = assembly.GetName().Name;
                            // Skips framework assemblies by name prefix and all dynamic
                            // assemblies. A user assembly whose name begins with "System" or
                            // "Microsoft" is skipped too.
                            if (!nameString.StartsWith("System") && !nameString.StartsWith("Microsoft") && nameString != "mscorlib" && nameString != "SMDiagnostics" && !assembly.IsDynamic)
                            {
                                lock (MoreReflection.AllAssemblies)
                                {
                                    MoreReflection.AllAssemblies.Add(assembly);
                                }
                            }
                        });
        }

        /// <summary>
        /// If it has been initalized.
        /// </summary>
        public static bool Initialized = false;

        /// <summary>
        /// Gets the application loaded assemblies, from cache or populate a new one
        /// </summary>
        /// <returns>The application assemblies</returns>
        public static List<Assembly> GetApplicationAssemblies()
        {
            // Nothing guards this check against other threads, so two threads calling at the same
            // time can each build a list.
            if (!Initialized)
            {
                PopulateList();
                // Setting the flag after PopulateList means that if PopulateList throws, the next
                // call tries again.
                Initialized = true;
            }


            // Returns the shared list itself, not a copy, so a change made by any caller is seen
            // by all of them.
            return AllAssemblies;
        }

        #endregion

        #region InheritanceManagement

        /// <summary>
        /// Gets all the types of a type with its inheritances.
        /// </summary>
        /// <returns>The inheritance.</returns>
        /// <param name="type">Type, we're interested in how many types inside the hierarchy</param>
        public static IEnumerable<Type> GetInheritance(this Type type)
        {
            // The type itself is yielded first, then each base type in order up to object.
            // Interfaces are never included.
            yield return type;

            if (type.BaseType() != null)
            {
                foreach (var b in type.BaseType().GetInheritance())
                {
                    yield return b;
                }
            }
        }

        #endregion
    }
}
