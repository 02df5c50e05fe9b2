// Stand-in for the native Flash player's script bridge (host side): script values, classes and
// display characters. A script object is a member table held in a GC handle; its IntPtr is what
// the player hands to C# and back. Values convert to the types the C# callbacks declare.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// One script value. Made from a handle it reads the value behind it; owned values free their
    /// handle on Dispose.
    /// </summary>
    public class ASValue : IDisposable, INativeReference
    {
        private GCHandle handle;
        private readonly bool borrowed;

        public MenuComponent Owner { get; private set; }
        public object Data { get; private set; }

        public ASValue(MenuComponent owner, object data = null)
        {
            Owner = owner;
            Data = data;
            handle = GCHandle.Alloc(this);
        }

        /// <summary>
        /// Wraps the value behind a handle given by the player; with borrowed set, the handle stays
        /// the player's.
        /// </summary>
        public ASValue(MenuComponent owner, IntPtr value, bool borrowed)
        {
            Owner = owner;
            this.borrowed = borrowed;
            if (value != IntPtr.Zero)
            {
                handle = GCHandle.FromIntPtr(value);
                object target = handle.Target;
                Data = target is ASValue ? ((ASValue)target).Data : target;
            }
        }

        IntPtr INativeReference.Self
        {
            get { return handle.IsAllocated ? GCHandle.ToIntPtr(handle) : IntPtr.Zero; }
        }

        public ASValue GetArrayElement(int index)
        {
            var array = Data as object[];
            return new ASValue(Owner, array != null && index < array.Length ? array[index] : null);
        }

        public object GetObject(Type type)
        {
            return Convert(Data, type);
        }

        /// <summary>
        /// The elements of an array value, each converted to the type at its index; missing ones are
        /// the type's default.
        /// </summary>
        public object[] GetObjectArray(Type[] types)
        {
            var array = Data as object[] ?? new object[0];
            var result = new object[types.Length];
            for (int i = 0; i < types.Length; i++)
                result[i] = Convert(i < array.Length ? array[i] : null, types[i]);
            return result;
        }

        public void SetObject(object value)
        {
            Data = value;
        }

        internal static object Convert(object data, Type type)
        {
            if (data == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(data))
                return data;
            if (type == typeof(ASCharacter) && data is Dictionary<string, object>)
                return new ASCharacter((Dictionary<string, object>)data);
            if (type.IsArray && data is object[])
            {
                var source = (object[])data;
                var array = Array.CreateInstance(type.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++)
                    array.SetValue(Convert(source[i], type.GetElementType()), i);
                return array;
            }
            if (data is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !type.IsEnum)
                return System.Convert.ChangeType(data, type, CultureInfo.InvariantCulture);
            return JToken.FromObject(data).ToObject(type);
        }

        public void Dispose()
        {
            if (!borrowed && handle.IsAllocated)
                handle.Free();
        }
    }

    /// <summary>
    /// A script class found by the player: its static members.
    /// </summary>
    public class ASClass : IDisposable
    {
        private readonly Dictionary<string, object> members;

        public MenuComponent Owner { get; private set; }

        public ASClass(MenuComponent owner, IntPtr cls)
        {
            Owner = owner;
            members = (Dictionary<string, object>)GCHandle.FromIntPtr(cls).Target;
        }

        public IEnumerable<string> GetMemberNames()
        {
            return members.Keys;
        }

        public T GetMember<T>(string name)
        {
            object value;
            members.TryGetValue(name, out value);
            return (T)ASValue.Convert(value, typeof(T));
        }

        public void SetMember(string name, object value)
        {
            members[name] = value;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A display character of a playing menu (a text field...). It stops being valid once the
    /// player removes it.
    /// </summary>
    public class ASCharacter : IDisposable
    {
        /// <summary>
        /// The player sets this member to false when the character is removed.
        /// </summary>
        public const string AliveMember = "__alive";

        private Dictionary<string, object> members;

        public ASCharacter(Dictionary<string, object> members)
        {
            this.members = members;
        }

        public bool IsValid
        {
            get
            {
                object alive;
                return members != null && (!members.TryGetValue(AliveMember, out alive) || !(alive is bool) || (bool)alive);
            }
        }

        public void SetMember(string name, object value)
        {
            if (IsValid)
                members[name] = value;
        }

        public void Dispose()
        {
            members = null;
        }
    }
}
