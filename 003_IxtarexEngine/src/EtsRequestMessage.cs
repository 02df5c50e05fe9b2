using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A package of server tracking events, posted to the tracking service as JSON under the
    /// server's entity type. A request can be sent once, so a failed package is copied to retry it.
    /// </summary>
    public class EtsRequestMessage : FedRequestMessage
    {
        public class TrackingEvent
        {
            public uint Id { get; set; }
            public object Data { get; set; }
        }

        private readonly World world;
        private readonly string entityType;
        private readonly List<TrackingEvent> events = new List<TrackingEvent>();

        public EtsRequestMessage(World world, string entityType)
            : base(OnlineService.Tracking, "events", world.Authentication?.Session)
        {
            this.world = world;
            this.entityType = entityType;
            Method = HttpMethod.Post;
            Parameters["entity_type"] = entityType;
        }

        /// <summary>
        /// A new request for the same events.
        /// </summary>
        public EtsRequestMessage(EtsRequestMessage package)
            : this(package.world, package.entityType)
        {
            package.events.ForEach(AddTrackingEvent);
        }

        public int EventsCount => events.Count;

        public void AddTrackingEvent(TrackingEvent trackingEvent)
        {
            events.Add(trackingEvent);
            Parameters["events"] = JsonConvert.SerializeObject(events.Select(x => new { id = x.Id, data = x.Data }));
        }
    }
}
