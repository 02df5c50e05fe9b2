/*
 * Describes one named member (a field, property, indexed property, or a name served by an
 * IPropertyProvider) and reads or writes it, optionally as the last link of a Parent chain that
 * starts at a root instance. GetValue and SetValue evaluate the chain from the root to find the
 * owning object. GetLocalValue and SetLocalValue then try, in order, the provider, a fast token
 * through Aspects.FastAccess, the PropertyInfo and the FieldInfo. Static helpers reuse references
 * cached per type and name; WithInstance, AttachToRoot and DetatchParent return copies with their
 * own parent chains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Util
{
    [DebuggerDisplay( "{FullName}" )]
    public class PropertyReference
    {
        /// <summary>
        /// Looks the member up in the shared cache by the instance's runtime type. The cached
        /// reference holds no instance, so the target is passed explicitly and the cached object is
        /// left unchanged.
        /// </summary>
        public static object GetLocalValue( object instance, string name )
        {
            var reference = GetCachedReference( instance.GetType(), name );
            return reference.GetLocalValue( instance );
        }

        public static void SetLocalValue( object instance, string name, object value )
        {
            var reference = GetCachedReference( instance.GetType(), name );
            reference.SetLocalValue( instance, value );
        }

        /// <summary>
        /// Starts from the instance held by this chain's Root, as stored at construction or by an
        /// earlier call.
        /// </summary>
        public object GetValue()
        {
            return GetValue( Root.Instance );
        }

        /// <summary>
        /// Recursively evaluates the parent chain down from rootInstance and stores the result in
        /// this reference's instance field, so Instance afterwards reflects the last call. A parent
        /// that is present but unresolved leaves the previously stored instance in place.
        /// </summary>
        public object GetValue( object rootInstance )
        {
            if ( !IsResolved )
                throw new InvalidOperationException( "Property reference not resolved" );

            if ( Parent != null && Parent.IsResolved )
                instance = Parent.GetValue( rootInstance );
            else if ( Parent == null )
                instance = rootInstance;
            return GetLocalValue();
        }

        public void SetValue( object value )
        {
            SetValue( Root.Instance, value );
        }

        /// <summary>
        /// Writes into the object produced by the parent chain. When the parent's type is a value
        /// type, its value arrives as a boxed copy, so after the member is changed in that box, the
        /// box is written back through the parent. For example, setting X of a struct-typed
        /// Position changes a copy of Position and then assigns that copy to Position.
        /// </summary>
        public void SetValue( object rootInstance, object value )
        {
            if ( !IsResolved )
                throw new InvalidOperationException( "Property reference not resolved" );

            if ( Parent != null && Parent.IsResolved )
            {
                instance = Parent.GetValue( rootInstance );
                // A null owner object skips the member write.
                if ( Instance != null )
                    SetLocalValue( value );

                if ( MoreReflection.IsValueType( Parent.PropertyType ) )
                    Parent.SetValue( rootInstance, Instance );
            }
            else
            {
                // Without a resolved parent, rootInstance itself is treated as the owner.
                SetLocalValue( rootInstance, value );
            }
        }

        public object GetLocalValue()
        {
            return GetLocalValue( Instance );
        }

        /// <summary>
        /// The order of routes matters. A provider that reports Name through HasProperty wins even
        /// when a reflected member exists. The fast route needs a nonzero token and an instance
        /// implementing IFastAccess. The property route passes Index as the single index argument
        /// when it is set.
        /// </summary>
        public object GetLocalValue( object instance )
        {
            var provider = instance as IPropertyProvider;
            if ( IsProvidedBy( provider ) )
                return provider.GetPropertyValue( Name );
            else if ( fastToken != 0 && instance is Aspects.IFastAccess )
                return GetFastValue( fastToken, (Aspects.IFastAccess) instance );
            else if ( PropertyInfo != null )
                return GetProperty( PropertyInfo, instance, Index == null ? null : new[] { Index } );
            else if ( FieldInfo != null )
                return GetField( FieldInfo, instance );
            else
                throw new InvalidOperationException( "Property reference not resolved" );
        }

        public void SetLocalValue( object value )
        {
            SetLocalValue( Instance, value );
        }

        /// <summary>
        /// Same route order as GetLocalValue, except that an unresolved reference throws after the
        /// provider check. The fast route only requires a non-null instance, which is then cast to
        /// IFastAccess.
        /// </summary>
        public void SetLocalValue( object instance, object value )
        {
            var provider = instance as IPropertyProvider;
            if ( IsProvidedBy( provider ) )
                provider.SetPropertyValue( Name, value );
            else if ( !IsResolved )
                throw new InvalidOperationException( "Property reference not resolved" );
            else if ( fastToken != 0 && instance != null )
            {
                // The fast route checks the value before delegating: null is refused for value,
                // enum and primitive member types, and a value of an incompatible type throws.
                if ( value == null && ( MoreReflection.IsValueType( PropertyType ) || MoreReflection.IsEnum( PropertyType ) ||
                    MoreReflection.IsPrimitive( PropertyType ) ) )
                    throw new ArgumentNullException( "value" );

                if ( value != null && !PropertyType.IsInstanceOfType( value ) )
                    throw new InvalidOperationException( "Value is not type compatible with target accessor" );

                SetFastValue( fastToken, (Aspects.IFastAccess) instance, value );
            }
            else if ( PropertyInfo != null )
            {
                SetProperty( PropertyInfo, instance, value, Index == null ? null : new[] { Index } );
            }
            else if ( FieldInfo != null )
            {
                SetField( FieldInfo, instance, value );
            }
        }

        static void SetProperty( PropertyInfo property, object instance, object value, object[] indexArray )
        {
            property.SetValue( instance, value, indexArray );
        }

        static object GetProperty( PropertyInfo property, object instance, object[] indexArray )
        {
            return property.GetValue( instance, indexArray );
        }

        static void SetField( FieldInfo field, object instance, object value )
        {
            field.SetValue( instance, value );
        }

        static object GetField( FieldInfo field, object instance )
        {
            return field.GetValue( instance );
        }

        static object GetFastValue( int fastToken, Aspects.IFastAccess instance )
        {
            return Aspects.FastAccess.GetFastValue( instance, fastToken );
        }

        static void SetFastValue( int fastToken, Aspects.IFastAccess instance, object value )
        {
            Aspects.FastAccess.SetFastValue( instance, fastToken, value );
        }

        /// <summary>
        /// Reflected members report their own custom attributes. For provider-served names the
        /// attributes are filtered by assignability to type, so asking for a base attribute type
        /// also returns derived ones. An unresolved reference returns an empty sequence rather than
        /// throwing.
        /// </summary>
        public IEnumerable<Attribute> GetAttributes( Type type, bool inherit = true )
        {
            if ( !typeof( Attribute ).IsAssignableFrom( type ) )
                throw new ArgumentException( String.Format( "Type '{0}' is not an Attribute.", type.Name ), "type" );

            if ( PropertyInfo != null )
            {
                return PropertyInfo.GetCustomAttributes( type, inherit ).Cast<Attribute>();
            }
            else if ( FieldInfo != null )
            {
                return FieldInfo.GetCustomAttributes( type, inherit ).Cast<Attribute>();
            }
            else if ( IsProvided )
            {
                return PropertyProvider.GetPropertyAttributes( Name ).Where( x => type.IsAssignableFrom( x.GetType() ) );
            }
            else
            {
                return Enumerable.Empty<Attribute>();
            }
        }

        public IEnumerable<T> GetAttributes<T>( bool inherit = true ) where T : Attribute
        {
            return GetAttributes( typeof( T ), inherit ).Cast<T>();
        }

        /// <summary>
        /// Combines the member's BrowsableAttribute with the one on the member's type, and the
        /// member's attribute takes precedence when both exist. A member is browsable when it is
        /// publicly readable, or readable at all and marked browsable; is not marked non-browsable;
        /// and is either marked browsable or publicly writable. For example, a public get-only
        /// property with no attribute is not browsable, but with Browsable(true) it is, and so is a
        /// private readable property with Browsable(true).
        /// </summary>
        public bool Browsable
        {
            get
            {
                BrowsableAttribute memberAttribute = null;
                BrowsableAttribute typeAttribute = null;

                if ( IsProvided )
                {
                    memberAttribute = PropertyProvider.GetPropertyAttributes( Name ).OfType<BrowsableAttribute>().SingleOrDefault();
                    // For provided names, the type-level attribute comes from the type that the
                    // provider reports for the name.
                    typeAttribute = (BrowsableAttribute) PropertyProvider.GetPropertyType( Name ).GetCustomAttributes( typeof( BrowsableAttribute ), true ).SingleOrDefault();
                }
                else if ( MemberInfo != null && PropertyType != null )
                {
                    memberAttribute = (BrowsableAttribute) MemberInfo.GetCustomAttributes( typeof( BrowsableAttribute ), true ).SingleOrDefault();
                    typeAttribute = (BrowsableAttribute) PropertyType.GetCustomAttributes( typeof( BrowsableAttribute ), true ).SingleOrDefault();
                }
                else
                {
                    // With neither a reflected member nor a provider there is nothing to show.
                    return false;
                }

                var typeBrowsableYes = typeAttribute != null && typeAttribute.Browsable;
                var typeBrowsableNo = typeAttribute != null && !typeAttribute.Browsable;

                var memberBrowsableYes = memberAttribute != null && memberAttribute.Browsable;
                var memberBrowsableNo = memberAttribute != null && !memberAttribute.Browsable;

                var browsableYes = ( typeBrowsableYes && !memberBrowsableNo ) || memberBrowsableYes;
                var browsableNo = ( typeBrowsableNo && !memberBrowsableYes ) || memberBrowsableNo;

                return ( CanPublicRead || CanRead && browsableYes ) && !browsableNo && ( browsableYes || CanPublicWrite );
            }
        }

        public static PropertyReference Copy( PropertyReference property )
        {
            return new PropertyReference( property );
        }

        /// <summary>
        /// Returns a copy bound to instance; this reference keeps its own instance.
        /// </summary>
        public PropertyReference WithInstance( object instance )
        {
            return new PropertyReference( this ) { instance = instance };
        }

        /// <summary>
        /// Returns a copy whose topmost link gets a copy of root as its parent, which places this
        /// whole chain beneath root.
        /// </summary>
        public PropertyReference AttachToRoot( PropertyReference root )
        {
            return new PropertyReference( this, root );
        }

        /// <summary>
        /// Only the copy loses its parent, so the copy becomes its own root.
        /// </summary>
        public PropertyReference DetatchParent()
        {
            return new PropertyReference( this ) { parent = null };
        }

        /// <summary>
        /// Returns the shared cached reference itself, not a copy. A call that stores an instance
        /// on it, such as GetValue, is therefore seen by every other user of the same type and
        /// name.
        /// </summary>
        public static PropertyReference FromName( Type type, string name )
        {
            return GetCachedReference( type, name );
        }

        /// <summary>
        /// Resolves a path one name at a time. The first name is resolved against root's runtime
        /// type, with root as its instance. Each later name is resolved against the previous link's
        /// PropertyType, with the previous chain attached above it. For example, Transform,
        /// Position, X yields X, whose parent is Position, whose parent is Transform. Any
        /// unresolved name returns null, and an empty names sequence makes First throw.
        /// </summary>
        public static PropertyReference FromNames( object root, IEnumerable<string> names )
        {
            var reference = new PropertyReference( root, names.First() );
            if ( !reference.IsResolved )
                return null;

            foreach ( var name in names.Skip( 1 ) )
            {
                var newReference = new PropertyReference( reference.PropertyType, name );
                if ( !newReference.IsResolved )
                    return null;

                reference = newReference.AttachToRoot( reference );
            }

            return reference;
        }

        /// <summary>
        /// Deep-copies the parent chain, while the instance and index objects are shared by
        /// reference. When root is given, a copy of it becomes the parent of this copy's topmost
        /// link.
        /// </summary>
        PropertyReference( PropertyReference property, PropertyReference root = null )
        {
            memberInfo = property.MemberInfo;
            instance = property.Instance;
            index = property.Index;
            Name = property.Name;
            fastToken = property.fastToken;

            if ( property.Parent != null )
                parent = new PropertyReference( property.Parent );

            if ( root != null )
                Root.parent = new PropertyReference( root );
        }

        public PropertyReference( object instance, MemberInfo memberInfo, object index = null, PropertyReference parent = null )
            : this( instance != null ? instance.GetType() : null, memberInfo, index, parent )
        {
            this.instance = instance;
        }

        /// <summary>
        /// The name comes from memberInfo, and a fast token is fetched only when the owning type is
        /// known.
        /// </summary>
        public PropertyReference( Type type, MemberInfo memberInfo, object index = null, PropertyReference parent = null )
        {
            this.memberInfo = memberInfo;
            this.name = memberInfo.Name;
            this.index = index;

            if ( memberInfo != null && type != null )
            {
                this.fastToken = Aspects.FastAccess.GetFastToken( type, memberInfo );
                // A token whose low 24 bits are zero is treated as no token, which leaves only the
                // provider and reflection routes.
                if ( ( fastToken & 0x00FFFFFF ) == 0 )
                    fastToken = 0;
            }

            if ( parent != null )
                this.parent = new PropertyReference( parent );
        }

        /// <summary>
        /// The index's runtime type selects which indexed property overload to bind, and the index
        /// object is then kept for every access.
        /// </summary>
        public PropertyReference( object instance, string propertyName, object index = null, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance ) :
            this( instance != null ? instance.GetType() : null, propertyName, index != null ? index.GetType() : null, bindingFlags )
        {
            this.instance = instance;
            this.index = index;
        }

        /// <summary>
        /// Leaves memberInfo null when nothing matches, so the reference counts as resolved only
        /// through a provider instance. Names resolved here as indexed properties never get a fast
        /// token.
        /// </summary>
        public PropertyReference( Type type, string propertyName, Type indexType = null, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance )
        {
            this.instance = null;
            this.name = propertyName;
            this.memberInfo = null;

            if ( type != null )
            {
                if ( indexType != null )
                {
                    memberInfo = GetIndexedProperty( type, propertyName, new[] { indexType }, bindingFlags );
                }
                else
                {
                    memberInfo = MoreReflection.GetFieldOrProperty( type, propertyName, bindingFlags )?.MemberInfo;
                    if ( MemberInfo != null )
                    {
                        fastToken = Aspects.FastAccess.GetFastToken( type, MemberInfo );
                        if ( ( fastToken & 0x00FFFFFF ) == 0 )
                            fastToken = 0;
                    }
                }
            }
        }

        PropertyInfo GetIndexedProperty( Type type, string propertyName, Type[] indexTypes, BindingFlags bindingFlags )
        {
            // An empty name means the type's default member, read from DefaultMemberAttribute;
            // First throws if the type has no such attribute.
            if ( String.IsNullOrEmpty( propertyName ) )
                propertyName = ( (DefaultMemberAttribute[]) type.GetCustomAttributes( typeof( DefaultMemberAttribute ), true ) ).First().MemberName;

            // Among properties with the same name, the default binder chooses the one whose index
            // parameters fit indexTypes.
            return Type.DefaultBinder.SelectProperty( bindingFlags, type.GetProperties( bindingFlags ).Where( p => p.Name == propertyName ).ToArray(),
                null, indexTypes, null );
        }

        /// <summary>
        /// Null for an unresolved reference; a provided name reports the type that its provider
        /// gives.
        /// </summary>
        public Type PropertyType
        {
            get
            {
                if ( IsProvided )
                    return PropertyProvider.GetPropertyType( Name );
                else if ( PropertyInfo != null )
                    return PropertyInfo.PropertyType;
                else if ( FieldInfo != null )
                    return FieldInfo.FieldType;
                else
                    return null;
            }
        }

        /// <summary>
        /// Yields this reference and then each ancestor, nearest first, up to the root.
        /// </summary>
        public IEnumerable<PropertyReference> ParentsAndSelf
        {
            get
            {
                var p = this;
                while ( p != null )
                {
                    yield return p;
                    p = p.Parent;
                }
            }
        }

        public IEnumerable<PropertyReference> Parents
        {
            get
            {
                var p = Parent;
                while ( p != null )
                {
                    yield return p;
                    p = p.Parent;
                }
            }
        }

        /// <summary>
        /// Fields always count as readable and writable through reflection, and provided names
        /// count as both.
        /// </summary>
        public bool CanRead
        {
            get
            {
                return IsProperty && PropertyInfo.CanRead || IsField || IsProvided;
            }
        }

        public bool CanWrite
        {
            get
            {
                return IsProperty && PropertyInfo.CanWrite || IsField || IsProvided;
            }
        }

        /// <summary>
        /// Only public accessors count, because GetGetMethod and GetSetMethod without arguments
        /// return only public ones. Readonly fields are publicly readable but not publicly
        /// writable.
        /// </summary>
        public bool CanPublicRead
        {
            get
            {
                return IsProperty && PropertyInfo.CanRead && PropertyInfo.GetGetMethod() != null || IsField && FieldInfo.IsPublic || IsProvided;
            }
        }

        public bool CanPublicWrite
        {
            get
            {
                return IsProperty && PropertyInfo.CanWrite && PropertyInfo.GetSetMethod() != null || IsField && FieldInfo.IsPublic && !FieldInfo.IsInitOnly || IsProvided;
            }
        }

        public string Description
        {
            get
            {
                return this.GetAttributes<DescriptionAttribute>( true ).FirstOrDefault()?.Description;
            }
        }

        /// <summary>
        /// Classes and interfaces allow null unless an AllowNullAttribute says otherwise; every
        /// other type disallows it.
        /// </summary>
        public bool IsNullAllowed
        {
            get
            {
                if ( PropertyType.IsClass || PropertyType.IsInterface )
                    return this.GetAttributes<AllowNullAttribute>( true ).FirstOrDefault()?.Allow ?? true;

                return false;
            }
        }

        /// <summary>
        /// Defaults to allowed when no AllowEmptyAttribute is present.
        /// </summary>
        public bool IsEmptyAllowed
        {
            get
            {
                return this.GetAttributes<AllowEmptyAttribute>( true ).FirstOrDefault()?.Allow ?? true;
            }
        }

        /// <summary>
        /// Indexed properties are skipped, and properties come before fields. The queries are
        /// deferred, so each enumeration builds new references.
        /// </summary>
        public static IEnumerable<PropertyReference> FromType( Type type, BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance )
        {
            var properties = from p in type.GetProperties( bindingFlags ) where p.GetIndexParameters().Length == 0
                             select new PropertyReference( type, p );
            var fields = from f in type.GetFields( bindingFlags )
                         select new PropertyReference( type, f );

            return properties.Concat( fields );
        }

        /// <summary>
        /// Keyed by type and then by member name. GetOrAdd stores a single reference per pair,
        /// though under contention its factory may run more than once and the extra results are
        /// discarded.
        /// </summary>
        static ConcurrentDictionary<Type, ConcurrentDictionary<string, PropertyReference>> cache = new ConcurrentDictionary<Type, ConcurrentDictionary<string, PropertyReference>>();

        static PropertyReference GetCachedReference( Type type, string name )
        {
            var dict = cache.GetOrAdd( type, t => new ConcurrentDictionary<string, PropertyReference>() );
            return dict.GetOrAdd( name, n => new PropertyReference( type, name ) );
        }

        public bool IsField { get { return FieldInfo != null; } }
        public bool IsProperty { get { return PropertyInfo != null; } }
        public bool IsProvided { get { return IsProvidedBy( PropertyProvider ); } }
        /// <summary>
        /// A provider handles the name if it reports it through HasProperty, or if it claims all
        /// unknown properties and reflection found no member.
        /// </summary>
        private bool IsProvidedBy( IPropertyProvider provider ) { return provider != null && ( provider.ProvidesAllUnknownProperties() && MemberInfo == null || provider.HasProperty( Name ) ); }
        /// <summary>
        /// Resolved means that a reflected member exists or that the stored instance provides the
        /// name.
        /// </summary>
        public bool IsResolved { get { return memberInfo != null || IsProvided; } }
        public bool IsRoot { get { return Parent == null; } }
        public bool IsFast { get { return fastToken != 0; } }

        public string Name { get { return name; } private set { name = MoreReflection.Intern( value ); } }
        /// <summary>
        /// A root that has an instance is prefixed with that instance's ToString and a dot, and an
        /// Index appends brackets, as in Items[3].
        /// </summary>
        public string FullName { get { return ( Parent != null ? Parent.FullName + "." : Instance != null ? Instance.ToString() + "." : "" ) + Name + ( Index != null ? "[" + Index.ToString() + "]" : "" ); } }

        /// <summary>
        /// Follows Parent recursively up to the link that has no parent.
        /// </summary>
        public PropertyReference Root { get { return IsRoot ? this : Parent.Root; } }
        public PropertyInfo PropertyInfo { get { return MemberInfo as PropertyInfo; } }
        public FieldInfo FieldInfo { get { return MemberInfo as FieldInfo; } }
        public MemberInfo MemberInfo { get { return memberInfo; } }
        public object Instance { get { return instance; } }
        public object Index { get { return index; } }

        public PropertyReference Parent { get { return parent; } }

        /// <summary>
        /// Consulted only when no reflected member was found, and only for the stored instance.
        /// </summary>
        public IPropertyProvider PropertyProvider
        {
            get
            {
                if ( memberInfo != null )
                    return null;
                return instance as IPropertyProvider;
            }
        }

        MemberInfo memberInfo;
        /// <summary>
        /// Zero means there is no fast route.
        /// </summary>
        int fastToken;

        string name;
        /// <summary>
        /// Set by the constructors and WithInstance, and overwritten by GetValue and SetValue as
        /// they walk the chain.
        /// </summary>
        object instance;

        object index;
        PropertyReference parent;
    }
}
