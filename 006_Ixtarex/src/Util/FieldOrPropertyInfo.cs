using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Ixtarex.Aspects;

namespace Ixtarex.Util
{
    /// <summary>
    /// Field or property info, a wrapper for the field & property info to be usefull as after.
    /// </summary>
    public abstract class FieldOrPropertyInfo
    {
        /// <summary>
        /// Create the specified type and field info.
        /// </summary>
        /// <returns>The field or property info corresponding to a field info</returns>
        /// <param name="type">Type, the specified type implemented in the method</param>
        /// <param name="field">Field info, FieldInfo implemented through the method parameter</param>
        internal static FieldOrPropertyInfo Create(System.Type type, FieldInfo field)
        {
            // The low 24 bits of the token select the member and the high bits give the level; a
            // low part of zero means no fast access is available for this member.
            var fastToken = FastAccess.GetFastToken(type, field);
            if ((fastToken & 0xFFFFFF) != 0)
            {
                // The type passed in is the type the token is looked up for, which is not always
                // the field's declaring type, so an inherited field can get a different token on
                // each derived type.
                return new FieldOrPropertyInfo_FastField(field, fastToken);
            }

            // Otherwise, use reflection
            return new FieldOrPropertyInfo_Field(field);
        }

        /// <summary>
        /// Create the specified type and property info.
        /// </summary>
        /// <returns>The field or property info corresponding to a property info</returns>
        /// <param name="type">Type, the specified type implemented in the method</param>
        /// <param name="property">Property info, PropertyInfo implemented throug the method parameter</param>
        internal static FieldOrPropertyInfo Create(System.Type type, PropertyInfo property)
        {
            // Same token layout as for fields: the low 24 bits select the member and the high bits
            // give the level.
            var fastToken = FastAccess.GetFastToken(type, property);
            if ((fastToken & 0xFFFFFF) != 0)
            {
                return new FieldOrPropertyInfo_FastProperty(property, fastToken);
            }

            // Otherwise, use reflection
            return new FieldOrPropertyInfo_Property(property);
        }

        /// <summary>
        /// Gets the name of the member
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get
            {
                // Subclasses that leave MemberInfo as null make this throw NullReferenceException.
                return MemberInfo.Name;
            }
        }

        /// <summary>
        /// Return an array of custom attributes in the member
        /// </summary>
        /// <returns>Array of the member's custom attributes</returns>
        /// <param name="inherit">true: Whether inheritance of the member is true, default value. false: otherwise</param>
        object[] GetCustomAttributes(bool inherit)
        {
            // Private and not called anywhere in this class.
            return MemberInfo.GetCustomAttributes(inherit);
        }

        /// <summary>
        /// Returns an array of all own attributes defined on member, identified by type, in the member.
        /// </summary>
        /// <returns>Array of the member's custom attributes. If no attributes are defined, an empty array is returned.</returns>
        /// <param name="attributeType">The type of attribute to search for. Only attributes that are assignable to this type are returned.</param>
        /// <param name="inherit">
        /// Whether the member's hierarchy should be searched for attributes that are inherited. 
        /// true: specifies to also search the member's hierarchy for inherited attributes. false: searches only on this member.
        /// </param>
        object[] GetCustomAttributes(Type attributeType, bool inherit)
        {
            return MemberInfo.GetCustomAttributes(attributeType, inherit);
        }

        /// <summary>
        /// Gets the raw member information.
        /// </summary>
        /// <value>The member info of the field or property</value>
        public virtual MemberInfo MemberInfo
        {
            get
            {
                // The base class has no member; each concrete subclass supplies it.
                return null;
            }
        }

        /// <summary>
        /// Gets the type of the field or property.
        /// </summary>
        /// <value>The type of the field or property.</value>
        public virtual Type FieldOrPropertyType
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the type where the field or property is implemented
        /// </summary>
        /// <value>The type where the field or property is implemented</value>
        public virtual Type DeclaringType
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="Ixtarex.Util.FieldOrPropertyInfo"/> is gettable.
        /// </summary>
        /// <value><c>true</c> if gettable; otherwise, <c>false</c>.</value>
        public virtual bool Gettable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a field or a property is settable.
        /// </summary>
        /// <value><c>true</c> if settable; otherwise, <c>false</c>.</value>
        public virtual bool Settable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field or property is public.
        /// </summary>
        /// <value><c>true</c> if public; otherwise, <c>false</c>.</value>
        public virtual bool IsPublic
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field or property is private.
        /// </summary>
        /// <value><c>true</c> if private; otherwise, <c>false</c>.</value>
        public virtual bool IsPrivate
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field or property public when getter is called.
        /// </summary>
        /// <value><c>true</c> if public; otherwise, <c>false</c>.</value>
        public virtual bool IsGetPublic
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field or property private when getter is called.
        /// </summary>
        /// <value><c>true</c> if private; otherwise, <c>false</c>.</value>
        public virtual bool IsGetPrivate
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field or property public when setter is called.
        /// </summary>
        /// <value><c>true</c> if public; otherwise, <c>false</c>.</value>
        public virtual bool IsSetPublic
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field or property private when setter is called.
        /// </summary>
        /// <value><c>true</c> if private; otherwise, <c>false</c>.</value>
        public virtual bool IsSetPrivate
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field or property is an indexed one.
        /// </summary>
        /// <value><c>true</c> if indexed; otherwise, <c>false</c>.</value>
        public virtual bool IsIndexedProperty
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field or property is static one.
        /// </summary>
        /// <value><c>true</c> if static; otherwise, <c>false</c>.</value>
        public virtual bool IsStatic
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this is a field or a property.
        /// </summary>
        /// <value><c>true</c> if it is a field; otherwise, <c>false</c>.</value>
        public virtual bool IsField
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a property or a field
        /// </summary>
        /// <value><c>true</c> if it is a property; otherwise, <c>false</c>.</value>
        public virtual bool IsProperty
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets value of the field or property, of the object reference.
        /// </summary>
        /// <returns>The value of the field/property</returns>
        /// <param name="obj">Object, where we ask the field or property</param>
        public virtual object GetValue(object obj)
        {
            // The base class always returns null; subclasses override this with real access.
            return null;
        }

        /// <summary>
        /// Sets value of the field or property.
        /// </summary>
        /// <param name="obj">Object, where we set the field or property</param>
        /// <param name="value">Value, of the field or property</param>
        public virtual void SetValue(object obj, object value)
        {
        }

        /// <summary>
        /// Gets the custom attribute by specifying the type of the custom attribute to search for.
        /// </summary>
        /// <returns>The custom attribute.</returns>
        /// <typeparam name="T">The type of the custom attribute to search for.</typeparam>
        public virtual T GetCustomAttribute<T>() where T : Attribute
        {
            // The base class returns null.
            return default(T);
        }

        /// <summary>
        /// Gets an array of the specified attribute in the field or property.
        /// </summary>
        /// <returns>An array of the custom attributes from the member</returns>
        /// <typeparam name="T">Type of the attributes searched for.</typeparam>
        public virtual T[] GetCustomAttributes<T>() where T : Attribute
        {
            return new T[0];
        }
    }

    /// <summary>
    /// Implementation of a FieldOrProperty using reflection (slow access).
    /// </summary>
    public class FieldOrPropertyInfo_Field : FieldOrPropertyInfo
    {
        /// <summary>
        /// Gets the underlying field info.
        /// </summary>
        /// <value>The field info representing the field in reflection</value>
        public FieldInfo Field { get; private set; }

        /// <summary>
        /// Gets the member info.
        /// </summary>
        /// <value>The field info</value>
        public override MemberInfo MemberInfo
        {
            get { return Field; }
        }

        /// <summary>
        /// Gets the type of the field or property.
        /// </summary>
        /// <value>The field type</value>
        public override Type FieldOrPropertyType
        {
            get { return Field.FieldType; }
        }

        /// <summary>
        /// Gets the declaring type, the type where this field is implemented
        /// </summary>
        /// <value>The type where the field is implemented</value>
        public override Type DeclaringType
        {
            get { return Field.DeclaringType; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is gettable.
        /// </summary>
        /// <value><c>true</c> if gettable; otherwise, <c>false</c>.</value>
        public override bool Gettable
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is settable.
        /// </summary>
        /// <value><c>true</c> if settable; otherwise, <c>false</c>.</value>
        public override bool Settable
        {
            // readonly fields are reported as not settable. Const fields are not init-only, so
            // they report as settable even though writing them throws.
            get { return !Field.IsInitOnly; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is public.
        /// </summary>
        /// <value><c>true</c> if public; otherwise, <c>false</c>.</value>
        public override bool IsPublic
        {
            get { return Field.IsPublic; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is private.
        /// </summary>
        /// <value><c>true</c> if private; otherwise, <c>false</c>.</value>
        public override bool IsPrivate
        {
            get { return Field.IsPrivate; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is public at getter time.
        /// </summary>
        /// <value><c>true</c> if public; otherwise, <c>false</c>.</value>
        public override bool IsGetPublic
        {
            get { return Field.IsPublic; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is private at getter time.
        /// </summary>
        /// <value><c>true</c> if private; otherwise, <c>false</c>.</value>
        public override bool IsGetPrivate
        {
            get { return Field.IsPrivate; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is public at setter time.
        /// </summary>
        /// <value><c>true</c> if public; otherwise, <c>false</c>.</value>
        public override bool IsSetPublic
        {
            get { return Field.IsPublic; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is private at setter time.
        /// </summary>
        /// <value><c>true</c> if private; otherwise, <c>false</c>.</value>
        public override bool IsSetPrivate
        {
            get { return Field.IsPrivate; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is an indexed property.
        /// </summary>
        /// <value><c>true</c> if indexed property; otherwise, <c>false</c>.</value>
        public override bool IsIndexedProperty
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether this field is static.
        /// </summary>
        /// <value><c>true</c> if static; otherwise, <c>false</c>.</value>
        public override bool IsStatic
        {
            get { return Field.IsStatic; }
        }

        /// <summary>
        /// Gets a value indicating whether this is a field or a property.
        /// </summary>
        /// <value><c>true</c> if it is a field ; otherwise, <c>false</c>.</value>
        public override bool IsField
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether this is a field or a property.
        /// </summary>
        /// <value><c>true</c> if it is a property; otherwise, <c>false</c>.</value>
        public override bool IsProperty
        {
            get { return false; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldOrPropertyInfo_Field"/> class.
        /// </summary>
        /// <param name="field">Reflection field info representing the field handled in a different way</param>
        internal FieldOrPropertyInfo_Field(FieldInfo field)
        {
            Field = field;
        }

        /// <summary>
        /// Gets value of the field.
        /// </summary>
        /// <returns>The field value.</returns>
        /// <param name="obj">Object reference, where we access the field</param>
        public override object GetValue(object obj)
        {
            // For a static field obj is ignored; for an instance field a null obj throws.
            return Field.GetValue(obj);
        }

        /// <summary>
        /// Sets the value of the field.
        /// </summary>
        /// <param name="obj">Object reference, where we access the field</param>
        /// <param name="value">Value, of the fiel to be changed</param>
        public override void SetValue(object obj, object value)
        {
            Field.SetValue(obj, value);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="Ixtarex.Util.FieldOrPropertyInfo_Field"/>.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="Ixtarex.Util.FieldOrPropertyInfo_Field"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="System.Object"/> is equal to the current
        /// <see cref="Ixtarex.Util.FieldOrPropertyInfo_Field"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            // Equality depends only on the FieldInfo, so a fast wrapper and a reflection wrapper
            // of the same field compare equal.
            return obj != null && obj is FieldOrPropertyInfo_Field && Field.Equals((obj as FieldOrPropertyInfo_Field).Field);
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="Ixtarex.Util.FieldOrPropertyInfo_Field"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode()
        {
            return Field != null ? Field.GetHashCode() : base.GetHashCode();
        }

        /// <summary>
        /// Gets the custom attribute by specifying the type of the custom attribute to search for.
        /// </summary>
        /// <returns>The custom attribute.</returns>
        /// <typeparam name="T">The type of the custom attribute to search for.</typeparam>
        public override T GetCustomAttribute<T>()
        {
            // The true argument for inherit has no effect for fields; only the field's own
            // attributes are returned.
            return (T)Field.GetCustomAttributes(typeof(T), true).FirstOrDefault();
        }

        /// <summary>
        /// Gets an array of the specified attribute in the field.
        /// </summary>
        /// <returns>An array of the custom attributes from the member</returns>
        /// <typeparam name="T">Type of the attributes searched for.</typeparam>
        public override T[] GetCustomAttributes<T>()
        {
            // The cast works because GetCustomAttributes(Type, bool) returns an array whose
            // element type is the requested attribute type.
            return (T[])Field.GetCustomAttributes(typeof(T), true);
        }
    }

    /// <summary>
    /// Implementation of a FieldOrProperty using reflection (slow access)
    /// </summary>
    public class FieldOrPropertyInfo_Property : FieldOrPropertyInfo
    {
        /// <summary>
        /// Gets the property info corresponding to the "property cacched"
        /// </summary>
        /// <value>The property info</value>
        public PropertyInfo Property { get; private set; }

        /// <summary>
        /// Gets the property info of the member.
        /// </summary>
        /// <value>The property info</value>
        public override MemberInfo MemberInfo
        {
            get { return Property; }
        }

        /// <summary>
        /// Gets the type of the field or property.
        /// </summary>
        /// <value>The type of the property.</value>
        public override Type FieldOrPropertyType
        {
            get { return Property != null ? Property.PropertyType : null; }
        }

        /// <summary>
        /// Gets the type whrle the field or property is declared.
        /// </summary>
        /// <value>The type where the field or property is implemented</value>
        public override Type DeclaringType
        {
            get { return Property != null ? Property.DeclaringType : null; }
        }

        /// <summary>
        /// Gets a value indicating whether this property is gettable.
        /// </summary>
        /// <value><c>true</c> if gettable; otherwise, <c>false</c>.</value>
        public override bool Gettable
        {
            // The true argument also finds non-public accessors, so a property with a private
            // getter still counts as gettable.
            get { return Property.GetGetMethod(true) != null; }
        }

        /// <summary>
        /// Gets a value indicating whether this property is settable.
        /// </summary>
        /// <value><c>true</c> if settable; otherwise, <c>false</c>.</value>
        public override bool Settable
        {
            get { return Property.GetSetMethod(true) != null; }
        }

        /// <summary>
        /// Gets a value indicating whether this property is public.
        /// </summary>
        /// <value><c>true</c> if public; otherwise, <c>false</c>.</value>
        public override bool IsPublic
        {
            // A property's visibility is taken from its getter only; a property that has just a
            // setter always reports false here.
            get { return IsGetPublic; }
        }

        /// <summary>
        /// Gets a value indicating whether this property is private.
        /// </summary>
        /// <value><c>true</c> if private; otherwise, <c>false</c>.</value>
        public override bool IsPrivate
        {
            get { return IsGetPrivate; }
        }

        /// <summary>
        /// Gets a value indicating whether this property is getter public.
        /// </summary>
        /// <value><c>true</c> if getter public; otherwise, <c>false</c>.</value>
        public override bool IsGetPublic
        {
            get { return Gettable && Property.GetGetMethod(true).IsPublic; }
        }

        /// <summary>
        /// Gets a value indicating whether this property is getter private.
        /// </summary>
        /// <value><c>true</c> if getter private; otherwise, <c>false</c>.</value>
        public override bool IsGetPrivate
        {
            get { return Gettable && Property.GetGetMethod(true).IsPrivate; }
        }

        /// <summary>
        /// Gets a value indicating whether this property is setter public.
        /// </summary>
        /// <value><c>true</c> if setter public; otherwise, <c>false</c>.</value>
        public override bool IsSetPublic
        {
            get { return Settable && Property.GetSetMethod(true).IsPublic; }
        }

        /// <summary>
        /// Gets a value indicating whether this property is setter private.
        /// </summary>
        /// <value><c>true</c> if setter private; otherwise, <c>false</c>.</value>
        public override bool IsSetPrivate
        {
            get { return Settable && Property.GetSetMethod(true).IsPrivate; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is indexed property.
        /// </summary>
        /// <value><c>true</c> if this instance is indexed property; otherwise, <c>false</c>.</value>
        public override bool IsIndexedProperty
        {
            get { return Property.GetIndexParameters().Length > 0; }
        }

        /// <summary>
        /// Gets a value indicating whether this property is static.
        /// </summary>
        /// <value><c>true</c> if static; otherwise, <c>false</c>.</value>
        public override bool IsStatic
        {
            // Uses the getter when there is one and falls back to the setter otherwise; a property
            // with neither accessor reports false.
            get { return Gettable ? Property.GetGetMethod(true).IsStatic : (Settable ? Property.GetSetMethod(true).IsStatic : false); }
        }

        /// <summary>
        /// Gets a value indicating whether this is a field or a property.
        /// </summary>
        /// <value><c>true</c> if it is a field ; otherwise, <c>false</c>.</value>
        public override bool IsField
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether this is a field or a property.
        /// </summary>
        /// <value><c>true</c> if it is a property; otherwise, <c>false</c>.</value>
        public override bool IsProperty
        {
            get { return true; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldOrPropertyInfo_Property"/> class.
        /// </summary>
        /// <param name="property">Reflection field info representing the property handled in a different way</param>
        internal FieldOrPropertyInfo_Property(PropertyInfo property)
        {
            Property = property;
        }

        /// <summary>
        /// Gets value of the property.
        /// </summary>
        /// <returns>The property value.</returns>
        /// <param name="obj">Object reference, where we access the property</param>
        public override object GetValue(object obj)
        {
            // Indexed properties give null here instead of throwing for the missing index
            // arguments.
            if (Property.GetIndexParameters().Length == 0)
                return Property.GetValue(obj, null);

            return null;
        }

        /// <summary>
        /// Sets the value of the property.
        /// </summary>
        /// <param name="obj">Object reference, where we access the property</param>
        /// <param name="value">Value, of the property to be changed</param>
        public override void SetValue(object obj, object value)
        {
            // A read-only property throws ArgumentException; unlike GetValue, this makes no check
            // for index parameters.
            Property.SetValue(obj, value, null);
        }

        /// <summary>
        /// Gets the custom attribute by specifying the type of the custom attribute to search for.
        /// </summary>
        /// <returns>The custom attribute.</returns>
        /// <typeparam name="T">The type of the custom attribute to search for.</typeparam>
        public override T GetCustomAttribute<T>()
        {
            // For properties, the inherit argument of MemberInfo.GetCustomAttributes is ignored,
            // so attributes placed on an overridden base property are not found.
            return (T)Property.GetCustomAttributes(typeof(T), true).FirstOrDefault();
        }

        /// <summary>
        /// Gets an array of the specified attribute in the property.
        /// </summary>
        /// <returns>An array of the custom attributes from the member</returns>
        /// <typeparam name="T">Type of the attributes searched for.</typeparam>
        public override T[] GetCustomAttributes<T>()
        {
            return (T[])Property.GetCustomAttributes(typeof(T), true);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="Ixtarex.Util.FieldOrPropertyInfo_Property"/>.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="Ixtarex.Util.FieldOrPropertyInfo_Property"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="System.Object"/> is equal to the current
        /// <see cref="Ixtarex.Util.FieldOrPropertyInfo_Property"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            return obj != null && obj is FieldOrPropertyInfo_Property && Property.Equals((obj as FieldOrPropertyInfo_Property).Property);
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="Ixtarex.Util.FieldOrPropertyInfo_Property"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode()
        {
            return Property != null ? Property.GetHashCode() : base.GetHashCode();
        }
    }

    /// <summary>
    /// Implementation of a FieldOrProperty using fast access thanks to Aspects.
    /// </summary>
    public class FieldOrPropertyInfo_FastField : FieldOrPropertyInfo_Field
    {
        /// <summary>
        /// The token.
        /// </summary>
        private int token;

        /// <summary>
        /// The level.
        /// </summary>
        private int level;

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldOrPropertyInfo_FastField"/> class.
        /// </summary>
        /// <param name="field">Reflection field info representing the field handled in a different way</param>
        /// <param name="fastToken">Fast token provided from the Aspects library</param>
        internal FieldOrPropertyInfo_FastField(FieldInfo field, int fastToken)
            : base(field)
        {
            // Splits the token: for example 0x02000005 gives token 5 and level 2. Because the
            // shift is arithmetic, a high byte of 0x80 or more makes the level negative.
            token = fastToken & 0xFFFFFF;
            level = fastToken >> 24;
        }

        /// <summary>
        /// Gets value of the field.
        /// </summary>
        /// <returns>The field value.</returns>
        /// <param name="obj">Object reference, where we access the field</param>
        public override object GetValue(object obj)
        {
            // Objects that do not implement IFastAccess give null; there is no fallback to
            // reflection here.
            return (obj as IFastAccess)?.GetFastValue(this.token, this.level);
        }

        /// <summary>
        /// Sets the value of the field.
        /// </summary>
        /// <param name="obj">Object reference, where we access the field</param>
        /// <param name="value">Value, of the field to be changed</param>
        public override void SetValue(object obj, object value)
        {
            (obj as IFastAccess)?.SetFastValue(this.token, this.level, value);
        }
    }

    /// <summary>
    /// Implementation of a FieldOrProperty using fast access thanks to Aspects.
    /// </summary>
    public class FieldOrPropertyInfo_FastProperty : FieldOrPropertyInfo_Property
    {
        /// <summary>
        /// The token.
        /// </summary>
        private int token;

        /// <summary>
        /// The level.
        /// </summary>
        private int level;

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldOrPropertyInfo_FastProperty"/> class.
        /// </summary>
        /// <param name="property">Reflection property info representing the property handled in a different way</param>
        /// <param name="fastToken">Fast token provided from the Aspects library</param>
        internal FieldOrPropertyInfo_FastProperty(PropertyInfo property, int fastToken)
            : base(property)
        {
            // Same split as for fast fields: the low 24 bits are the token and the high byte is
            // the level.
            token = fastToken & 0xFFFFFF;
            level = fastToken >> 24;
        }

        /// <summary>
        /// Gets value of the property.
        /// </summary>
        /// <returns>The property value.</returns>
        /// <param name="obj">Object reference, where we access the property</param>
        public override object GetValue(object obj)
        {
            // Returns null for objects that do not implement IFastAccess, even though the property
            // itself could be read by reflection.
            return (obj as IFastAccess)?.GetFastValue(this.token, this.level);
        }

        /// <summary>
        /// Sets the value of the property.
        /// </summary>
        /// <param name="obj">Object reference, where we access the property</param>
        /// <param name="value">Value, of the property to be changed</param>
        public override void SetValue(object obj, object value)
        {
            (obj as IFastAccess)?.SetFastValue(this.token, this.level, value);
        }
    }

    /// <summary>
    /// Implementation of a FieldOrProperty using expressions
    /// </summary>
    public class FieldOrPropertyInfo_FieldExpression : FieldOrPropertyInfo_Field
    {
        /// <summary>
        /// No lock guards this, so two threads can both compile at the same time. Each stores
        /// complete delegates, so the only cost is the repeated work.
        /// </summary>
        bool compiled;
        Action<object, object> setValue;
        Func<object, object> getValue;

        internal FieldOrPropertyInfo_FieldExpression(FieldInfo field)
            : base(field)
        {
        }

        public override object GetValue(object obj)
        {
            Compile();
            // For a readonly field getValue is still set because fields are always gettable; the
            // setValue delegate stays null, so calling SetValue throws NullReferenceException.
            return getValue(obj);
        }

        public override void SetValue(object obj, object value)
        {
            Compile();
            setValue(obj, value);
        }

        void Compile()
        {
            if (!compiled)
            {
                var instance = Expression.Parameter(typeof(object), "instance");
                // A static field does not use the instance, so for such a field the instance may
                // be null.
                var instanceConverted = Field.DeclaringType.IsValueType ? Expression.Unbox(instance, Field.DeclaringType) : Expression.Convert(instance, Field.DeclaringType);

                var value = Expression.Parameter(typeof(object), "value");
                // Converting from object unboxes value types, so a boxed value of another type,
                // such as an int given for a long field, throws InvalidCastException.
                var valueConverted = Expression.Convert(value, Field.FieldType);

                var field = Expression.Field(Field.IsStatic ? null : instanceConverted, Field);

                if (Settable)
                {
                    var lambda = Expression.Lambda<Action<object, object>>(Expression.Assign(field, valueConverted), instance, value);
                    setValue = lambda.Compile();
                }

                if (Gettable)
                {
                    var lambda = Expression.Lambda<Func<object, object>>(Expression.Convert(field, typeof(object)), instance);
                    getValue = lambda.Compile();
                }

                compiled = true;
            }
        }
    }
}
