using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    public struct TechniqueMapRule : IEquatable<TechniqueMapRule>
    {
        public int Group;
        public string Renderer;
        public string SourceTechnique;
        public string TargetTechnique;

        /// <summary>
        /// Folds all four fields with a 17/23 polynomial and treats null strings as 0; matches
        /// Equals, which compares the same fields.
        /// </summary>
        public override int GetHashCode()
        {
            return
                (
                    (
                        (
                            ((17 * 23) + Group.GetHashCode()) * 23 + (Renderer?.GetHashCode() ?? 0)
                        ) * 23 + (SourceTechnique?.GetHashCode() ?? 0)
                    ) * 23 + (TargetTechnique?.GetHashCode() ?? 0)
                );
        }

        /// <summary>
        /// Compares with ordinal, case-sensitive string comparison, and two null strings count as
        /// equal.
        /// </summary>
        public bool Equals(TechniqueMapRule other)
        {
            return string.CompareOrdinal(TargetTechnique, other.TargetTechnique) == 0 &&
                string.CompareOrdinal(SourceTechnique, other.SourceTechnique) == 0 &&
                string.CompareOrdinal(Renderer, other.Renderer) == 0 &&
                Group == other.Group;
        }
    }

    public class TechniqueMap
    {
        public List<TechniqueMapRule> Rules { get; private set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public TechniqueMap()
        {
            Rules = new List<TechniqueMapRule>();
        }

        /// <summary>
        /// Constructor receiving a list of rules
        /// </summary>
        /// <param name="rules"></param>
        public TechniqueMap(IEnumerable<TechniqueMapRule> rules)
        {
            // Copies the sequence into a new list, so later changes to the source collection are
            // not seen here.
            Rules = rules.ToList();
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="map">Map to copy from</param>
        public TechniqueMap(TechniqueMap map)
        {
            Rules = map.Rules.ToList();
        }

        /// <summary>
        /// Merges two Technique maps into a new one.
        /// </summary>
        /// <param name="map1"></param>
        /// <param name="map2"></param>
        /// <returns></returns>
        public static TechniqueMap Merge(TechniqueMap map1, TechniqueMap map2)
        {
            // Union keeps the order of first appearance and drops duplicate rules, including
            // duplicates within the same map.
            return new TechniqueMap(map1.Rules.Union(map2.Rules));
        }

        /// <summary>
        /// Merges another map into the current one.
        /// </summary>
        /// <param name="map">Map to merge with.</param>
        public void MergeWith(TechniqueMap map)
        {
            // Replaces the list with a new one, so anyone holding the old Rules list no longer
            // sees this map's updates.
            Rules = Rules.Union(map.Rules).ToList();
        }
    }
}
