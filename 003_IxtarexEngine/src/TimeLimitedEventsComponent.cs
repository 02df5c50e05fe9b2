using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Engine
{
    using OnlinePlatform;
    using static OnlinePlatform.StandardCrm;
    using Aspects;
    using Ixtarex.Templates;
    using Util;

    /// <summary>
    /// Server-side component that turns the player's CRM event ids into typed TimeLimitedEvent
    /// objects and raises received, started and finished notifications for them.
    /// </summary>
    [Component("Online Platform/Time Limited Events", false)]
    [KeepInHeadlessMode(true)]
    public class TimeLimitedEventsComponent : CrmBaseComponent
    {
        /// <summary>
        /// Read and replaced under eventsList_access; the query helpers built on GetAllEvents read
        /// it without the lock.
        /// </summary>
        private List<TimeLimitedEvent>  eventsList;
        private object                  eventsList_access   = new object();
        /// <summary>
        /// DateTime.MaxValue means no pending start or end, so the checks in OnConstantUpdate stay
        /// false until RefreshNextEventTimers finds a future date.
        /// </summary>
        private DateTime                nextStartingEventTime = DateTime.MaxValue;
        private DateTime                nextEndingEventTime = DateTime.MaxValue;
        public bool                     isLoadingEvents = true;

        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        protected List<TimeLimitedEvent> EventsList
        {
            get { return eventsList; }
            // The lock keeps a list swap from interleaving with RefreshNextEventTimers,
            // GetEventsTo or ForEach enumerating the old list.
            set { lock(eventsList_access) { this.NotifySet(ref eventsList, value, nameof(EventsList)); } }
        }

        /// <summary>
        /// This can be used to stop fun that still loads the Events.
        /// </summary>
        [TemplateIgnore(true)]
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public bool IsLoadingEvents
        {
            get { return isLoadingEvents; }
            set { this.NotifySet(ref isLoadingEvents, value, nameof(IsLoadingEvents)); }
        }
        /// <summary>
        /// Orders the received events by priority, then by end date.
        /// </summary>
        public bool ForceEventOrdering { get; set; } = true;

        public event EventHandler                               OnEventsReceived;
        public event EventHandler<IEnumerable<TimeLimitedEvent>> OnEventsStarted;
        public event EventHandler<IEnumerable<TimeLimitedEvent>> OnEventsFinished;

        /// <summary>
        /// Events whose template version is higher than this one are ignored.
        /// </summary>
        public int TemplateVersion { get; set; }
        
        #region Lifecycle

        protected override void OnCreate()
        {
            base.OnCreate();

            // We start in the "isLoadingMode" so that code that relies on this component
            // can handle the different cases.
            IsLoadingEvents = true;
        }

        protected override async Task InitAsync(CancellationToken ct)
        {
            try
            {
                // Events are loaded on the server only, and the list then reaches clients through
                // the sync attributes.
                if (World.CRM != null && World.IsServer())
                {
                    IsLoadingEvents = true;

                    var component = await World.CRM.GetUserComponentAsync<CRMComponent>(FedId, ct);
                    ct.ThrowIfCancellationRequested();

                    if (component != null)
                    {
                        // Subscribing before reading CrmConfig means later CRM updates also reload
                        // the events, not only the data already present.
                        component.CrmDataSet += CRM_OnCRMDataSet;

                        // If user already loaded his crm we can grab that data instead of waiting for the CrmDataSet event
                        // because it will have been already sent
                        var crmConfig = component.CrmConfig;
                        if(crmConfig != null)
                        {
                            // If the CRM data arrives between the subscription and this read, the
                            // events can load twice; the second result replaces the first.
                            await RetrieveEventsAsync(crmConfig, ct);
                            ct.ThrowIfCancellationRequested();
                        }
                    }
                }
    
                await base.InitAsync(ct);
            }
            catch(OperationCanceledException)
            {
                // Cancellation skips base.InitAsync, so the component does not finish initializing
                // when the token fires.
                return;
            }
        }

        public override void OnStop()
        {
            base.OnStop();

            // The handler is added only during InitAsync, so it is removed only if initialization
            // completed.
            if (IsInitialized)
            {
                var component = World.CRM?.GetUserComponent<CRMComponent>(FedId);
                if (component != null)
                    component.CrmDataSet -= CRM_OnCRMDataSet;
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (Active)
            {
                switch (propertyName)
                {
                    case (nameof(EventsList)):

                        if (EventsList != null)
                        {
                            // don't spam the event when we receive it at the same time we are loading
                            if (!IsLoadingEvents)
                                OnEventsReceived?.Invoke(this, EventArgs.Empty);

                            RefreshNextEventTimers();

                            // Timers are refreshed before sync is requested so that
                            // OnConstantUpdate compares against the new list.
                            World.Synchronization.RequestSynchronization();
                        }
                        break;

                    case (nameof(IsLoadingEvents)):

                        // Make sure that EventsList has a value since this is the first thing that loads
                        // but we need to know that we are finished loading before trigerring the event.
                        if (!IsLoadingEvents && EventsList != null)
                            OnEventsReceived?.Invoke(this, EventArgs.Empty);

                        World.Synchronization.RequestSynchronization();
                        break;
                }
            }
        }
        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();

            // All events whose start equals the earliest pending start are reported together, and
            // then the next earliest is searched for. Example: with two events starting at 10:00
            // and one at 11:00, one call reports two events at 10:00 and the next call reports the
            // 11:00 event. The pending end is read before the start refresh, which keeps only future
            // ends, so an event that ends as another starts is still reported finished.
            var endingEventTime = nextEndingEventTime;
            if (nextStartingEventTime <= DateTime.UtcNow)
            {
                // The Where is lazy; handlers see the list as it is when they enumerate it, not a
                // snapshot.
                OnEventsStarted?.Invoke(this, eventsList.Where(x => x.StartDate == nextStartingEventTime));
                RefreshNextEventTimers();
            }

            if (endingEventTime <= DateTime.UtcNow)
            {
                // Equality with endingEventTime matches only events whose EndDate is exactly the
                // earliest pending end.
                OnEventsFinished?.Invoke(this, eventsList.Where(x => x.EndDate == endingEventTime));
                RefreshNextEventTimers();
            }
        }

        /// <summary>
        /// The base version adds nothing. Overrides add ids to eventIds so that finished events
        /// still get loaded.
        /// </summary>
        protected virtual async Task AddPersistentEventsToList(List<string> eventIds, CancellationToken ct) { }
        #endregion

        #region CRM Listeners

        private void CRM_OnCRMDataSet(object sender, CRMComponent.CrmDataSetArgs crm)
        {
            if (World.IsServer())
                RetrieveEventsAsync(crm.NewData, World.LevelCancellationToken).FireAndForgetTask();
        }

        protected async Task RetrieveEventsAsync(Data crm, CancellationToken ct)
        {
            if (World.IsServer())
            {
                IsLoadingEvents = true;

                try
                {
                    // Get event ids
                    var events = crm.TimeLimitedEvents;
                    // A copy of the Participation list, so the adds below leave the CRM data as it is.
                    var eventIds = events?.Participation?.ToList() ?? new List<string>();

                    if(events != null)
                    {
                        // also add non participation events
                        foreach (var item in events.Advertisement)
                            if(!eventIds.Contains(item))
                                eventIds.Add(item);
                    }

                    // Add any events that need to be maintaned after being finished.
                    await AddPersistentEventsToList(eventIds, ct);
                    ct.ThrowIfCancellationRequested();

                    // An empty id list still sets an empty EventsList, so listeners get a non-null
                    // list and loading completes.
                    if(eventIds.Count == 0)
                    {
                        EventsList = new List<TimeLimitedEvent>();
                        return;
                    }

                    // Get user language
                    var standardProfile = await Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
                    ct.ThrowIfCancellationRequested();
                    // An empty or missing profile language falls back to "en".
                    var lang = string.IsNullOrEmpty(standardProfile.Language) ? "en" : standardProfile.Language;

                    // Get SEMs with user language only
                    var result = await Session.GetService<SocialService>().GetEvents(eventIds, lang, ct);
                    ct.ThrowIfCancellationRequested();

                    var timeLimitedEvents = new List<TimeLimitedEvent>();

                    foreach (var item in result)
                    {
                        // Parse the Template
                        var template = ParseTemplate(((Dictionary<string, object>)item.Fields)["_template"] as string, lang);

                        // Parse descriptor and values
                        var type = template.SafeGetString("event_type", "");

                        // An empty event_type makes the event be skipped silently, and so does a
                        // type name that TypeUtil cannot resolve.
                        if(!string.IsNullOrEmpty(type))
                        {
                            var eventType = TypeUtil.GetType(type);

                            if(eventType != null)
                            {
                                var timeLimitedEvent = (TimeLimitedEvent)Activator.CreateInstance(eventType);
                                // A missing "_priority" defaults to 1. It is parsed with the
                                // invariant culture, so a non-numeric value throws and aborts the
                                // whole load.
                                var priority = int.Parse(((Dictionary<string, object>)item.Fields).GetValueOrDefault("_priority", "1") as string, System.Globalization.CultureInfo.InvariantCulture);

                                // Initialize the event class with the SEM data and the json event template, and if initialization was successfull and the version of the template allows using the event, add event to list
                                if (timeLimitedEvent.Initialize(item, priority, template) && timeLimitedEvent.TemplateVersion <= TemplateVersion)
                                   timeLimitedEvents.Add(timeLimitedEvent);
                            }
                        }
                    }

                    if(ForceEventOrdering)
                        EventsList = timeLimitedEvents.OrderBy(x => x.Priority).ThenBy(x => x.EndDate).ToList();
                    else
                        EventsList = timeLimitedEvents;
                }
                catch(Exception e)
                {
                    // Online request failures leave the previous EventsList in place; every other
                    // exception is rethrown after the finally block.
                    if(e is IOnlineRequestException)
                        return;
                    throw;
                }
                finally
                {
                    // This always ends the loading state, and that change raises OnEventsReceived
                    // when a list is present.
                    IsLoadingEvents = false;
                }
            }
        }
        #endregion

        // Recalculate the timers to trigger events whenever an event is loaded
        protected void RefreshNextEventTimers()
        {
            lock (eventsList_access)
            {
                // The timers are reset first, so events already started or ended are never
                // reported again.
                nextStartingEventTime = DateTime.MaxValue;
                nextEndingEventTime = DateTime.MaxValue;

                foreach (var timeLimitedEvent in eventsList)
                {
                    // Only strictly future dates count; a date equal to now is treated as already
                    // passed.
                    if (timeLimitedEvent.StartDate > DateTime.UtcNow && timeLimitedEvent.StartDate < nextStartingEventTime)
                        nextStartingEventTime = timeLimitedEvent.StartDate;

                    if (timeLimitedEvent.EndDate > DateTime.UtcNow && timeLimitedEvent.EndDate < nextEndingEventTime)
                        nextEndingEventTime = timeLimitedEvent.EndDate;
                }
            }
        }

        /// <summary>
        /// Slow version, more safe but can't be used in component logic. Use only with SyncOnDemand
        /// </summary>
        private IEnumerable<TimeLimitedEvent> GetAllEvents<T>() where T : TimeLimitedEvent
        {
            // Returns a lazy filter over the live list without taking the lock, and returns an
            // empty sequence when no list has loaded yet.
            return this.eventsList?.Where(tle => tle is T) ?? Enumerable.Empty<TimeLimitedEvent>();
        }
        /// <summary>
        /// Try to find an EventSemDescriptor by a specific id, will cast to T. Returns null if not found or not matching T.
        /// </summary>
        public T GetEventById<T>(string id) where T : TimeLimitedEvent
        {
           // GetAllEvents already filters to T, so the cast succeeds on any match and yields null
           // only when no id matches.
           return GetAllEvents<T>().FirstOrDefault(x => x.Id == id) as T;
        }

        /// <summary>
        /// Returns a list of event seledev data. Those are all cast to T.
        /// </summary>
        public IEnumerable<T> GetEvents<T>() where T : TimeLimitedEvent
        {
            return GetAllEvents<T>().Cast<T>();
        }
        /// <summary>
        /// Get a list of currently available events.
        /// If no world is passed then the world we are in will be used.
        /// This shouldn't usually be used, instead listen to the OnEventsStarted event to trigger stuff based on SEM data.
        /// </summary>
        public IEnumerable<T> GetUnfinishedEvents<T>(World world = null) where T : TimeLimitedEvent
        {
            // If no world is passed, this component's World is used, and the results are sorted by
            // start date.
            return GetAllEvents<T>().Cast<T>().Where(x => !x.IsFinished(world ?? World)).OrderBy(x => x.StartDate);
        }
        /// <summary>
        /// This is a fast version of the GetEvents that fills an existing list. Use this when you are calling stuff on Update commands.
        /// </summary>
        public void GetEventsTo<T>(ref List<T> list, Func<T, bool> predicate = null) where T : TimeLimitedEvent
        {
            // Items are appended to the caller's list without clearing it.
            if (eventsList == null) return;

            lock (eventsList_access)
            {
                foreach (var tle in eventsList.Where(x => x is T).Cast<T>())
                {
                    if (predicate == null || predicate(tle))
                        list.Add(tle);
                }
            }
        }
        /// <summary>
        /// Faster version for forreach loops
        /// </summary>
        public void ForEach<T>(Action<T> action) where T : TimeLimitedEvent
        {
            if (eventsList == null) return;

            lock (eventsList_access)
            {
                foreach (var tle in eventsList.OfType<T>())
                {
                    action(tle);
                }
            }
        }

        public IEnumerable<T> GetInProgressEvents<T>() where T : TimeLimitedEvent
        {
            return GetAllEvents<T>().Where(x => x.IsInProgress(World)).Cast<T>();
        }
        public IEnumerable<T> GetFutureEvents<T>() where T : TimeLimitedEvent
        {
            return GetAllEvents<T>().Where(x => !x.IsInProgress(World) && !x.IsFinished(World)).Cast<T>();
        }
        public IEnumerable<T> GetFinishedEvents<T>() where T : TimeLimitedEvent
        {
            return GetAllEvents<T>().Where(x => x.IsFinished(World)).Cast<T>();
        }

        #region SEM Data parsing

        private Newtonsoft.Json.Linq.JToken ParseListSingle(Newtonsoft.Json.Linq.JToken element, string lang)
        {
            var jArray = element["value"];
            if (jArray != null && jArray.HasValues)
            {
                if (jArray.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                {
                    // For an array value, the first entry is parsed. If it is not a typed element,
                    // the raw first entry is returned.
                    var result = ParseElement(jArray.ToObject<Newtonsoft.Json.Linq.JArray>().First, lang);
                    if (result != null)
                        return result;
                    return jArray.ToObject<Newtonsoft.Json.Linq.JArray>().First;
                }

                // For an object value, the first property is used, and its name is returned when
                // its value does not parse.
                var prop1 = (jArray as Newtonsoft.Json.Linq.JObject)?.Properties().FirstOrDefault();
                var result1 = ParseElement(prop1.Value, lang);
                if (result1 != null)
                    return result1;
                return prop1.Name;
            }

            return null;
        }
        private Newtonsoft.Json.Linq.JArray ParseListAppend(Newtonsoft.Json.Linq.JToken element, string lang)
        {
            var jArray = new Newtonsoft.Json.Linq.JArray();
            
            var jValue = element["value"];
            if (jValue != null)
            {
                foreach (var value in jValue)
                {
                    jArray.Add(ParseElement(value, lang));
                }
            }

            return jArray;
        }
        private Newtonsoft.Json.Linq.JArray ParseListMulti(Newtonsoft.Json.Linq.JToken element, string lang)
        {
            var jArray = new Newtonsoft.Json.Linq.JArray();

            var value = element["value"];
            if (value != null)
            {
                // Each property yields its parsed value, or its name when the value does not
                // parse.
                foreach (var prop1 in (value as Newtonsoft.Json.Linq.JObject)?.Properties())
                {
                    var result = ParseElement(prop1.Value, lang);
                    if (result != null)
                        jArray.Add(result);
                    else
                        jArray.Add(prop1.Name);
                }
            }

            return jArray;
        }
        private Newtonsoft.Json.Linq.JObject ParseGameItem(Newtonsoft.Json.Linq.JToken element)
        {
            var jObject = new Newtonsoft.Json.Linq.JObject();

            var consumable = element.Value<bool?>("consumable") ?? false;

            jObject["item"] = element.Value<string>("id") ?? string.Empty;
            jObject["category"] = element.Value<string>("category") ?? string.Empty;
            jObject["type"] = element.Value<string>("itemtype") ?? string.Empty;
            jObject["consumable"] = consumable;
            // Only consumables take their quantity from "value"; other items always have quantity
            // 1.
            if (consumable)
                jObject["quantity"] = element.Value<int>("value");
            else
                jObject["quantity"] = 1;

            return jObject;
        }
        private Newtonsoft.Json.Linq.JToken ParseRange(Newtonsoft.Json.Linq.JToken element)
        {
            // A range that names an itemtype is a reward item; otherwise its numeric value is
            // returned.
            if(element["itemtype"] != null)
                return ParseGameItem(element);
            return element.Value<int>("value");
        }
        private string ParseText(Newtonsoft.Json.Linq.JToken element, string lang)
        {
            var value = element["value"];
            if(value != null)
            {
                // The player's language is preferred, with "text_plain" as the fallback and an
                // empty string if neither is present.
                var str = value[lang];
                if(str != null)
                    return str.ToObject<string>();
                if (value["text_plain"] != null)
                    return value.Value<string>("text_plain");
            }

            return string.Empty;
        }
        private Newtonsoft.Json.Linq.JObject ParseSub(Newtonsoft.Json.Linq.JToken element, string lang)
        {
            var jObject = new Newtonsoft.Json.Linq.JObject();

            var subElement = element["sub"];
            if (subElement != null)
            {
                if( subElement.Type == Newtonsoft.Json.Linq.JTokenType.Array )
                    subElement = subElement.ToObject<Newtonsoft.Json.Linq.JArray>()?.First;
                foreach (var subProperty in (subElement as Newtonsoft.Json.Linq.JObject)?.Properties())
                {
                    jObject[subProperty.Name] = ParseElement(subProperty.Value, lang);
                }
            }

            return jObject;
        }
        private int ParseTime(Newtonsoft.Json.Linq.JToken element)
        {
            var value = element["value"];
            if(value != null)
            {
                var durationElement = value["duration"];
                if (durationElement != null)
                    return durationElement.ToObject<int>();

                var timeElement = value.SafeGet("time", new int[] { 0, 0, 0 });
                // A time given as hours, minutes and seconds becomes seconds. Example: [1, 30, 15]
                // gives 3600 + 1800 + 15 = 5415.
                return timeElement[0] * 3600 + timeElement[1] * 60 + timeElement[2];
            }

            return 0;
        }
        private Newtonsoft.Json.Linq.JToken ParseElement(Newtonsoft.Json.Linq.JToken element, string lang)
        {
            if(element != null && element.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                var type = element.Value<string>("type");
                if(type != null)
                {
                    switch(type)
                    {
                        case "text":
                        case "text_plain":
                            return ParseText(element, lang);
                        case "list_single":
                            return ParseListSingle(element, lang);
                        case "list_append":
                            return ParseListAppend(element, lang);
                        case "list_multi":
                            return ParseListMulti(element, lang);
                        case "range":
                            return ParseRange(element);
                        case "time":
                            return ParseTime(element);
                        case "duration":
                            return ParseTime(element);
                        default:
                            // An unknown type throws, which aborts the whole RetrieveEventsAsync
                            // rather than just this event.
                            throw new Exception("Unhandled SEM type !");
                    }
                }
                else if(element.Value<Newtonsoft.Json.Linq.JObject>("sub") != null)
                {
                    return ParseSub(element, lang);
                }
                else if (element.Value<Newtonsoft.Json.Linq.JToken>("itemtype") != null)
                {
                    return ParseGameItem(element);
                }
                else if (element.Value<string>("private") != null)
                {
                    return element.Value<Newtonsoft.Json.Linq.JToken>("value");
                }
            }

            // Untyped elements that match no known shape yield null, and callers then drop them or
            // use the property name.
            return null;
        }
        /// <summary>
        /// Parse a non cleaned encodedTemplate.
        /// lang is used to filter it based on users language.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject ParseTemplate(string encodedTemplate, string lang)
        {
            var jObject = new Newtonsoft.Json.Linq.JObject();

            if(encodedTemplate != null)
            {
                Newtonsoft.Json.Linq.JToken unparsedTemplate = Json.LoadObject(encodedTemplate);
                var unparsedEventTuning = unparsedTemplate?.Value<Newtonsoft.Json.Linq.JObject>("event_tuning");
                var milestones = unparsedTemplate?.Value<Newtonsoft.Json.Linq.JObject>("milestones");

                // The template is expected to have "event_tuning"; without it this loop throws
                // NullReferenceException.
                foreach (var property in unparsedEventTuning.Properties())
                {
                    var parsedElement = ParseElement(property.Value, lang);
                    if (parsedElement != null)
                        jObject[property.Name] = parsedElement;
                }

                if (milestones != null && milestones.HasValues)
                {
                    jObject["milestones"] = ParseElement(milestones, lang);
                }

                // The language used is stored in the result so that events know which language
                // they were parsed in.
                jObject["lang"] = lang;
            }

            return jObject;
        }
        #endregion
    }
}
