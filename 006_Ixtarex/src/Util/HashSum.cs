/*
 * Builds an int hash with a multiply-by-31 polynomial, using a static registry of hash delegates
 * for each type. FromObject looks up the generator for a value's runtime type, and sends any enum
 * to the int generator. FromEnumerable starts at Default and folds in each element's hash with
 * Append. The static constructor registers the built-in primitives and string; any other type must
 * be registered before use, or FromObject throws KeyNotFoundException. An optional Logger gets one
 * line per hashed value, indented by how deeply enumerable hashing is nested.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Util
{
    /// <summary>
    /// A simple and versatile hashing function.
    /// </summary>
    public struct HashSum
    {
        /// <summary>
        /// Seed for FromEnumerable, so an empty sequence hashes to 17 rather than 0.
        /// </summary>
        public static readonly HashSum Default = new HashSum { value = 17 };

        int value;

        /// <summary>
        /// The hashed value.
        /// </summary>
        public int Value { get { return value; } }

        /// <summary>
        /// Keyed by exact runtime type, so a derived type does not fall back to its base type's
        /// generator.
        /// </summary>
        private static Dictionary<Type, Func<object, HashSum>> hashGenerators = new Dictionary<Type, Func<object, HashSum>>();

        /// <summary>
        /// Indicates the current depth for the logger to print out.
        /// </summary>
        private static int loggerDepth = 0;

        /// <summary>
        /// A valid logger function. Anything input into this delegate will be printed out. 
        /// Set this to 'null' if you don't want any logging.
        /// </summary>
        public static Action<string> Logger;

        public HashSum(int value)
        {
            this.value = value;
        }

        public bool Equals(HashSum b)
        {
            return Value == b.Value;
        }

        public void Append(HashSum other)
        {
            // Changes only this copy, because HashSum is a struct, so Append must be called on a
            // variable. Example: 17 appended with 5 gives 17*31+5 = 532. Overflow wraps unless
            // checked arithmetic is enabled.
            value = value * 31 + other.Value;
        }

        static HashSum()
        {
            RegisterGenerator(typeof(bool), x => ComputeHash((bool)x));
            RegisterGenerator(typeof(int), x => ComputeHash((int)x));
            RegisterGenerator(typeof(uint), x => ComputeHash((uint)x));
            RegisterGenerator(typeof(long), x => ComputeHash((long)x));
            RegisterGenerator(typeof(ulong), x => ComputeHash((ulong)x));
            RegisterGenerator(typeof(float), x => ComputeHash((float)x));
            RegisterGenerator(typeof(double), x => ComputeHash((double)x));
            RegisterGenerator(typeof(string), x => ComputeHash((string)x));
        }

        public static void RegisterGenerator(Type type, Func<object, HashSum> generator)
        {
            // Dictionary.Add throws ArgumentException when the type already has a generator,
            // including the types seeded by the static constructor.
            hashGenerators.Add(type, generator);
        }

        public static Func<object, HashSum> GetGenerator(Type type)
        {
            Func<object, HashSum> result;

            if (hashGenerators.TryGetValue(type, out result))
            {
                return result;
            }

            return null;
        }

        public static HashSum ComputeHash(bool x)
        {
            return (HashSum)(x ? 1 : 0);
        }

        public static HashSum ComputeHash(int x)
        {
            return (HashSum)x;
        }

        public static HashSum ComputeHash(uint x)
        {
            return (HashSum)(int)x;
        }

        public static HashSum ComputeHash(long x)
        {
            // Folds the high 32 bits onto the low 32 with XOR; for example, 1L<<32 gives 0 ^ 1 =
            // 1.
            return (HashSum)((int)x ^ (int)(x >> 32));
        }

        public static HashSum ComputeHash(ulong x)
        {
            return (HashSum)((int)x ^ (int)(x >> 32));
        }

        public static unsafe HashSum ComputeHash(float x)
        {
            // Returns 0 for both +0.0 and -0.0, which compare equal but have different bit
            // patterns.
            if (x == 0.0f)
                return (HashSum)0;

            return (HashSum)(*(int*)&x);
        }

        public static unsafe HashSum ComputeHash(double x)
        {
            if (x == 0.0)
                return (HashSum)0;

            long bits = *(long*)&x;
            return (HashSum)((int)bits ^ (int)(bits >> 32));
        }

        public static unsafe HashSum ComputeHash(string x)
        {
            fixed (char* chars = x)
            {
                char* src = chars;
                // Points at the last char, so the loop takes chars in pairs while at least two
                // remain; an empty string hashes to 0.
                char* end = src + x.Length - 1;
                int hash = 0;

                for (; src < end; src += 2)
                {
                    hash = (hash << 5) - hash + *src;
                    hash = (hash << 5) - hash + src[1];
                }

                // After the pair loop, src still points at a char only when the length is odd.
                // Length 3 runs one pair and then this single step; length 4 runs two pairs and
                // skips it.
                end++;
                if (src < end)
                    hash = (hash << 5) - hash + *src;

                return (HashSum)hash;
            }
        }

        public static explicit operator HashSum(int hash)
        {
            return new HashSum(hash);
        }

        public static explicit operator int(HashSum hash)
        {
            return hash.Value;
        }

        public static HashSum FromObject(object o)
        {
            // A boxed enum keeps its enum type, so it is routed explicitly to the int generator,
            // which unboxes the value as int.
            var hash = GetGenerator(o is Enum ? typeof(int) : o.GetType());

            if (hash == null)
            {
                throw new KeyNotFoundException("No hash generator was registered for type : " + o.GetType().ToString());
            }

            var result = hash(o);

            if (Logger != null)
            {
                Log(result, o);
            }

            return result;
        }

        public static HashSum FromObjects(params object[] args)
        {
            return FromEnumerable(args);
        }

        public static HashSum FromEnumerable(IEnumerable<object> enumerable)
        {
            return FromEnumerable(enumerable, FromObject);
        }

        public static HashSum FromEnumerable<T>(IEnumerable<T> enumerable)
        {
            return FromEnumerable(enumerable.Cast<object>());
        }

        public static HashSum FromEnumerable<T>(IEnumerable<T> enumerable, Func<T, HashSum> generator)
        {
            loggerDepth++;

            var result = Default;
            foreach (var i in enumerable)
            {
                var hash = generator(i);

                if (Logger != null)
                {
                    // Logs the running hash as it was before this element is appended, next to the
                    // element itself.
                    Log(result, i);
                }

                result.Append(hash);
            }

            loggerDepth--;
            return result;
        }

        static void Log(HashSum hash, object source)
        {
            // Indents by one space per nesting level; for example, depth 2 gives "HashSum:
            // *532(x)".
            var value = string.Format("HashSum:{0}*{1}({2})", new string(' ', loggerDepth), (int)hash, source);
            Logger(value);
        }
    }
}
