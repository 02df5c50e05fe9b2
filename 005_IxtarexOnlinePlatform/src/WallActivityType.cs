/*
 * Wraps a wall activity name in a type that converts implicitly to and from string. This lets
 * named values like UserPost be passed wherever a string is expected. Newtonsoft serializes the
 * name under activity_type.
 */
using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    public class WallActivityType
    {
        [JsonProperty(PropertyName="activity_type")]
        public string Type { get; private set; }

        private WallActivityType()
        {
        }
        private WallActivityType(string type)
        {
            Type = type;
        }

        /// <summary>
        /// A null instance throws NullReferenceException here, so callers must not pass null.
        /// </summary>
        public static implicit operator string(WallActivityType activityType)
        {
            return activityType.Type;
        }

        /// <summary>
        /// Each conversion creates a new instance, so two conversions of "user_post" give distinct
        /// objects.
        /// </summary>
        public static implicit operator WallActivityType(string type)
        {
            return new WallActivityType(type);
        }

        public override string ToString()
        {
            return Type;
        }

        public static WallActivityType UserPost = "user_post";
        public static WallActivityType GamePost = "game_post";
    }
}
