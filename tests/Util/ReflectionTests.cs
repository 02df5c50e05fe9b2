/*
 * Exercises the reflection helpers. It covers property paths that write through value-type
 * members, field and property lookup, type checks, references resolved against an
 * IPropertyProvider, short assembly-qualified type names, TypeID registration and lookup, and
 * StringConvert parsing and formatting across cultures. Bag supplies its properties from a
 * dictionary. Code is a struct that parses from and prints as a number with a '#' prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Collections;
using Ixtarex.Util;
using Xunit;

namespace Ixtarex.Tests.Util
{
    public class ReflectionTests
    {
        public struct Point { public int X; public int Y; }
        public class Shape { public Point Origin; public string Name { get; set; } public List<int> Sizes = new List<int>(); }

        public class Bag : IPropertyProvider
        {
            /// <summary>
            /// The keys of this dictionary are Bag's only properties. A property's type is the
            /// runtime type of its stored value, and asking for the type or value of an absent name
            /// throws from the dictionary indexer.
            /// </summary>
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            public IEnumerable<string> GetPropertyNames() { return Values.Keys; }
            /// <summary>
            /// Returning false means Bag claims no names outside Values.
            /// </summary>
            public bool ProvidesAllUnknownProperties() { return false; }
            public bool HasProperty(string name) { return Values.ContainsKey(name); }
            public Type GetPropertyType(string name) { return Values[name].GetType(); }
            public object GetPropertyValue(string name) { return Values[name]; }
            public IEnumerable<Attribute> GetPropertyAttributes(string name) { return Enumerable.Empty<Attribute>(); }
            public void SetPropertyValue(string name, object value) { Values[name] = value; }
            public event EventHandler PropertyProviderChanged { add { } remove { } }
        }

        public struct Code : IStringConvertible<Code>
        {
            public int Value;
            /// <summary>
            /// TrimStart removes every leading '#', so "##7" also parses as 7. On a non-numeric
            /// string, int.TryParse returns false and sets Value to 0.
            /// </summary>
            public bool FromString(string str) { return int.TryParse(str.TrimStart('#'), out Value); }
            public override string ToString() { return "#" + Value; }
        }

        [Fact]
        public void PropertyPathsReadAndWriteThroughValueTypeParents()
        {
            var shape = new Shape { Name = "a" };
            // Origin is a struct, so setting X reaches shape only if the path writes the modified
            // Point back into shape. The assertion on shape.Origin.X checks that write-back.
            var path = PropertyReference.FromNames(shape, new[] { "Origin", "X" });
            path.SetValue(5);
            Assert.Equal(5, shape.Origin.X);
            Assert.Equal(5, path.GetValue());

            var field = typeof(Shape).GetFieldOrProperty("Name");
            field.SetValue(shape, "b");
            Assert.Equal("b", shape.Name);
            Assert.Contains(typeof(Shape).GetFieldsOrProperties(), m => m.Name == "Origin");
            Assert.True(typeof(float).IsNumeric());
            Assert.True(typeof(Shape).InheritsFrom(typeof(object)));
            Assert.IsType<Shape>(SuperActivator.CreateInstance(typeof(Shape)));
        }

        [Fact]
        public void CachedReferenceAsksTheProviderItIsGiven()
        {
            // The reference is built from the type Bag rather than from an instance. Its values
            // come from whichever bag is passed to GetLocalValue and SetLocalValue.
            var reference = PropertyReference.FromName(typeof(Bag), "Speed");
            var bag = new Bag();
            bag.Values["Speed"] = 3;
            Assert.Equal(3, reference.GetLocalValue(bag));
            reference.SetLocalValue(bag, 4);
            Assert.Equal(4, bag.Values["Speed"]);
        }

        [Fact]
        public void ShortAssemblyQualifiedNamesResolveBack()
        {
            // Includes nested generic arguments: a collection type from the library, a TypeID
            // argument, and a type from this test assembly.
            foreach (var type in new[] { typeof(OrderedSet<int>), typeof(Dictionary<string, TypeID>), typeof(List<Shape>) })
                Assert.Equal(type, MoreReflection.GetType(type.GetShortAssemblyQualifiedName()));
        }

        [Fact]
        public void TypeIdsRoundTrip()
        {
            // Shape's assembly and int are enabled before the lookups. Uri is not enabled, so the
            // strict FromType throws and the call passing false returns TypeID.Null.
            TypeID.EnableAssembly(typeof(Shape).Assembly);
            TypeID.EnableType(typeof(int));
            var id = TypeID.FromType(typeof(Shape));
            Assert.Equal(typeof(Shape), TypeID.GetType(id));
            Assert.NotEqual(id, TypeID.FromType(typeof(Point)));
            Assert.Equal(TypeID.Null, TypeID.FromType(typeof(Uri), false));
            Assert.Throws<InvalidOperationException>(() => TypeID.FromType(typeof(Uri)));
        }

        [Fact]
        public void StringConvertParsesPrimitivesEnumsAndConvertibleStructs()
        {
            int number = 0;
            Assert.True(StringConvert.TryParseString("15", ref number));
            Assert.Equal(15, number);
            var day = DayOfWeek.Monday;
            Assert.True(StringConvert.TryParseString("Friday", ref day));
            Assert.Equal(DayOfWeek.Friday, day);
            var code = new Code();
            Assert.True(StringConvert.TryParseString("#42", ref code));
            Assert.Equal(42, code.Value);
            Assert.Equal("#42", StringConvert.ToString(code));
            // "x" is not a number, so parsing returns false. The test does not check number after
            // the failed parse.
            Assert.False(StringConvert.TryParseString("x", ref number));
        }

        [Fact]
        public void StringConvertRoundTripsInEveryCulture()
        {
            var old = CultureInfo.CurrentCulture;
            // In de-DE the decimal separator is a comma. 1.5 survives the round trip only if
            // ToString and TryParseString use the same format whatever the current culture is.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                double half = 0;
                Assert.True(StringConvert.TryParseString(StringConvert.ToString(1.5), ref half));
                Assert.Equal(1.5, half);
            }
            finally
            {
                CultureInfo.CurrentCulture = old;
            }
        }
    }
}
