/*
 * Builds one action definition from a JSON object: scalar settings, a list of pointcut conditions,
 * a list of limits and the rewards it grants. Both constructors call Clear first to start from the
 * same defaults. Rewards can come from the keys 'item', 'bundle' and 'object', checked in that
 * order, and the last one present replaces the earlier ones. Item and Quantity expose only the
 * first reward.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.OnlinePlatform
{
    public class PointCutAction
    {
        public List<PointCutLimit> Limits { get; private set; }

        public List<PointCutActionConditions> Conditions { get; private set; }
        public string FatigueGroup { get; private set; }
        public double Frequency { get; private set; }
        public string Type { get; private set; }
        public string Id { get; private set; }

        public IEnumerable<Reward> Items { get; private set; }

        public string Item
        {
            get
            {
                var items = Items;
                // Null Items gives an empty string, and a null item name also falls back to an
                // empty string.
                return items?.FirstOrDefault().Item ?? "";
            }
        }

        public int Quantity
        {
            get
            {
                var items = Items;
                return items?.FirstOrDefault().Quantity ?? 0;
            }
        }

        public string PopupId { get; private set; }

        public int Priority { get; private set; }

        public string StatsName { get; private set; }

        public bool Offline { get; private set; }

        public string Description { get; private set; }

        public PointCutAction()
        {
            Clear();
        }

        public PointCutAction(JObject jsonPtCutAction)
        {
            Clear();
            Frequency = jsonPtCutAction.SafeGet("frequency", 0d);
            Type = jsonPtCutAction.SafeGetString("type", "");
            Id = jsonPtCutAction.SafeGetString("id", "");
            FatigueGroup = jsonPtCutAction.SafeGetString("fatigue_group", "");
            // -1 marks an action whose JSON has no priority; the parameterless constructor leaves
            // Priority at 0 because Clear does not set it.
            Priority = jsonPtCutAction.SafeGetInt("priority", -1);

            // 'pointcuts' and 'limit' are iterated with no null check, so both keys must be
            // present (an empty array is fine) and every element must be an object, or the cast in
            // the loop throws.
            var l = jsonPtCutAction["pointcuts"];
            foreach (JObject pointcut in l)
            {
                Conditions.Add(new PointCutActionConditions(pointcut));
            }

            var limit = jsonPtCutAction["limit"];
            foreach (JObject json in limit)
            {
                Limits.Add(new PointCutLimit(json));
            }

            var token = jsonPtCutAction["item"];
            if (token != null && token.Type == JTokenType.String)
            {
                Items = new []
                {
                    new Reward()
                    {
                        Item = token.ToString(),
                        Quantity = jsonPtCutAction.SafeGetInt("quantity", 0)
                    }
                };
            }

            var itemBundle = jsonPtCutAction["bundle"];
            if (itemBundle != null && itemBundle.Type == JTokenType.Array)
            {
                // Select is lazy: the rewards are rebuilt from the JArray each time Items is
                // enumerated, so each read of Item or Quantity walks the JSON again.
                Items = ((JArray)itemBundle).Select(x => new Reward()
                {
                    Item = x.SafeGetString("object", ""),
                    Quantity = x.SafeGetInt("quantity", 0)

                });
            }

            var itemObject = jsonPtCutAction["object"];
            if (itemObject != null && itemObject.Type == JTokenType.Array)
            {
                // Unlike 'item', a missing quantity defaults to 1 here, and every listed object
                // gets the same quantity; e.g. {"object":["a","b"],"quantity":2} gives a×2 and
                // b×2.
                var quantity = jsonPtCutAction.SafeGetInt("quantity", 1);
                Items = ((JArray)itemObject).Select(x => new Reward()
                {
                    Item = x.ToString(),
                    Quantity = quantity
                });
            }

            PopupId = jsonPtCutAction.SafeGetString("popup_id", "");
            StatsName = jsonPtCutAction.SafeGetString("stats_name", "");
            Offline = jsonPtCutAction.SafeGetBool("offline", false);
            Description = jsonPtCutAction.SafeGetString("description", "");
        }

        private void Clear()
        {
            Limits = new List<PointCutLimit>();

            Conditions = new List<PointCutActionConditions>();
            Frequency = 0;
            Type = "";
            Id = "";
            Items = null;
            PopupId = "";
            // Null only through the parameterless constructor; parsing JSON replaces it with an
            // empty string when 'fatigue_group' is absent.
            FatigueGroup = null;

            StatsName = "";
            Offline = false;
            Description = "";
        }
    }
}
