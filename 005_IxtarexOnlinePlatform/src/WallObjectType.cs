/*
 * Wraps a wall owner kind in a string-backed type. ToString returns the raw name, so formatting an
 * instance into a path, as in "/{0}/{1}/wall", gives segments such as "/groups/…/wall". Newtonsoft
 * serializes the name under object_type.
 */
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    public class WallObjectType
    {
        [JsonProperty(PropertyName="object_type")]
        public string ObjectType { get; private set; }

        private WallObjectType()
        {
        }
        private WallObjectType(string objectType)
        {
            ObjectType = objectType;
        }

        /// <summary>
        /// Reading ObjectType from a null instance throws NullReferenceException.
        /// </summary>
        public static implicit operator string(WallObjectType wallObjectType)
        {
            return wallObjectType.ObjectType;
        }

        public static implicit operator WallObjectType(string objectType)
        {
            return new WallObjectType(objectType);
        }

        public override string ToString()
        {
            return ObjectType;
        }

        public static WallObjectType Groups = "groups";
        public static WallObjectType Accounts = "accounts";
        public static WallObjectType Events = "events";
        public static WallObjectType GameObjects = "game_objects";
    }
}
