using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Tag enumeration: an object without the tag inherits its parent's tagged state, while an
    /// object with the tag uses its own Ignore flag.
    /// </summary>
    internal static class GameObjectTagExtension
    {
        /// <summary>
        /// Enumerate all the GameObjects that have the specified tag.
        /// </summary>
        /// <typeparam name="T">Tag type</typeparam>
        /// <param name="gameObject">GameObject from which to start the enumeration (including it and it's children and their children etc.)</param>
        /// <param name="defaultTagged">Is the topmost GameObject considered tagged? (if it doesn't have the tag).</param>
        public static IEnumerable<GameObject> EnumerateTaggedGameObjects<T>(this GameObject gameObject, bool defaultTagged = false)
            where T : TagComponent
        {
            // Disabled and editor-only objects are skipped with their whole subtree.
            if (gameObject.Enabled && !gameObject.EditorOnly)
            {
                bool tagged = defaultTagged;
                T tag = gameObject.GetComponent<T>();
                if (tag != null)
                {
                    // An ignored tag untags this object and, by inheritance, untagged descendants
                    // too.
                    tagged = !tag.Ignore;
                }
                if (tagged)
                {
                    yield return gameObject;
                }
                // Children get this object's resolved state as their default. Enumeration is lazy
                // and recursive, so deep trees nest one iterator per level.
                var enumerable = gameObject.Children.SelectMany(g => g.EnumerateTaggedGameObjects<T>(tagged));
                foreach (GameObject go in enumerable)
                {
                    yield return go;
                }
            }
        }
        
        /// <summary>
        /// Enumerate all the GameObjects that have the specified tag without checking if the tag's GameObject is enabled.
        /// </summary>
        /// <typeparam name="T">Tag type</typeparam>
        /// <param name="gameObject">GameObject from which to start the enumeration (including it and it's children and their children etc.)</param>
        /// <param name="defaultTagged">Is the topmost GameObject considered tagged? (if it doesn't have the tag).</param>
        public static IEnumerable<GameObject> EnumerateTaggedGameObjectsWithoutEnableCheck<T>(this GameObject gameObject, bool defaultTagged = false)
            where T : TagComponent
        {
            // Only editor-only objects prune the subtree; disabled ones are still walked.
            if (!gameObject.EditorOnly)
            {
                bool tagged = defaultTagged;
                T tag = gameObject.GetComponent<T>();
                if (tag != null)
                {
                    tagged = !tag.Ignore;
                }
                if (tagged)
                {
                    yield return gameObject;
                }
                var enumerable = gameObject.Children.SelectMany(g => g.EnumerateTaggedGameObjectsWithoutEnableCheck<T>(tagged));
                foreach (GameObject go in enumerable)
                {
                    yield return go;
                }
            }
        }

        /// <summary>
        /// Enumerate all the GameObjects that has one of the specified tags.
        /// </summary>
        public static IEnumerable<GameObject> EnumerateTaggedGameObjects<T, U>(this GameObject gameObject, bool defaultTagged = false)
            where T : TagComponent
            where U : TagComponent
        {
            if (gameObject.Enabled && !gameObject.EditorOnly)
            {
                bool tagged = defaultTagged;
                T tag1 = gameObject.GetComponent<T>();
                U tag2 = gameObject.GetComponent<U>();
                if (tag1 != null || tag2 != null)
                {
                    // A missing one of the two tags falls back to the inherited default, so an
                    // ignored T with no U still counts as tagged when the parent was tagged.
                    tagged = ((tag1 != null ? !tag1.Ignore : defaultTagged) || (tag2 != null ? !tag2.Ignore : defaultTagged));
                }
                if (tagged)
                {
                    yield return gameObject;
                }
                var enumerable = gameObject.Children.SelectMany(g => g.EnumerateTaggedGameObjects<T, U>(tagged));
                foreach (GameObject go in enumerable)
                {
                    yield return go;
                }
            }
        }
    }
}
