/*
 * Parses a JSON array of datacenter descriptions into read-only Datacenter values and picks the
 * one marked preferred. Both constructors end in FromJson, which takes only the array's object
 * elements and builds one Datacenter from each.
 */
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.OnlinePlatform
{
    public class Datacenters
    {
        private List<Datacenter> datacenters = new List<Datacenter>();

        public IReadOnlyList<Datacenter> AllDatacenters
        {
            get
            {
                return datacenters.AsReadOnly();
            }
        }

        public Datacenter Prefered
        {
            get
            {
                // Returns the first preferred entry; with none, it is the default struct, whose
                // strings are null and Preferred is false.
                return AllDatacenters.FirstOrDefault(x => x.Preferred);
            }
        }

        public Datacenters(string datacenters)
        {
            FromJson(Json.LoadArray(datacenters));
        }

        public Datacenters(JArray datacenters)
        {
            FromJson(datacenters);
        }

        private void FromJson(JArray datacenters)
        {
            // Elements that are not JSON objects are skipped.
            foreach (JObject datacenter in datacenters.Children<JObject>())
            {
                this.datacenters.Add(new Datacenter(datacenter));
            }
        }
    }

    public struct Datacenter
    {
        public string Status
        {
            get;
        }
        public bool Preferred
        {
            get;
        }
        public string Name
        {
            get;
        }
        public string Country
        {
            get;
        }

        public Datacenter(JObject datacenter)
        {
            // Missing fields fall back to an empty string or false; the country comes from the
            // "country_code" field.
            Status = datacenter.SafeGetString("status", "");
            Preferred = datacenter.SafeGetBool("preferred", false);
            Name = datacenter.SafeGetString("name", "");
            Country = datacenter.SafeGetString("country_code", "");
        }
    }
}
