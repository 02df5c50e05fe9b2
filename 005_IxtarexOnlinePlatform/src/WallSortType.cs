using Newtonsoft.Json;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Wraps a wall sort order in a string-backed type with implicit conversions, serialized under
    /// sort_type. Chronological serves as the fallback when a wall view is requested without a
    /// sort.
    /// </summary>
    public class WallSortType
    {
        [JsonProperty(PropertyName="sort_type")]
        public string Type { get; private set; }

        private WallSortType()
        {
        }
        private WallSortType(string type)
        {
            Type = type;
        }

        /// <summary>
        /// A null instance throws NullReferenceException, so callers must replace null with a
        /// default before converting.
        /// </summary>
        public static implicit operator string(WallSortType wallSortType)
        {
            return wallSortType.Type;
        }

        public static implicit operator WallSortType(string type)
        {
            return new WallSortType(type);
        }

        public override string ToString()
        {
            return Type;
        }

        public static WallSortType Chronological = "chronological";
        public static WallSortType Popularity = "popularity";
    }
}
