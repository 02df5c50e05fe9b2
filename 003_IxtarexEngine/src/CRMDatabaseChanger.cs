using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The CRM's overrides of one database ("_OverrideTables" of the game parameters, under the
    /// database's file name): { table: { row key: { column: value } } }. A database asks it for a
    /// cell before using its own value.
    /// </summary>
    public class CRMDatabaseChanger
    {
        private readonly JObject overrides;

        public CRMDatabaseChanger(JObject overrides)
        {
            this.overrides = overrides;
        }

        public bool TryGetValue(string table, string rowKey, string column, out JToken value)
        {
            value = ((overrides?[table] as JObject)?[rowKey] as JObject)?[column];
            return value != null;
        }
    }
}
