/*
 * Fills an existing object from a JObject using Json.NET's default serializer settings, instead of
 * creating a new instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Util
{
    public static class JObjectExtensions
    {
        public static void Populate<T>(this JObject value, T target) where T:class {
            using (JsonReader jr = value.CreateReader())
                {
                    JsonSerializer js = JsonSerializer.CreateDefault();
                    js.Populate(jr, target);
                }
        }
    }
}
