/*
 * Base for events that run between a start date and an end date; Initialize fills it from a
 * SocialEvent and a JSON template. The time checks compare those dates with server time, which a
 * client takes from its connection. Each check answers false, or TimeLeft answers zero, when the
 * world or its Commander is missing. ParseRewardList reads reward arrays out of template data.
 */
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
    [Serializable]
    public abstract class TimeLimitedEvent
    {
        [TemplateIgnore(true)]
        public int TemplateVersion { get; protected set; }

        [Serialize]
        public string SemName { get; protected set; }
        public int Priority { get; set; }
        public int Revision { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Id { get; set; }
        public string Lang { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string LeaderboardId { get; set; }
        public SocialEvent.TournamentMethod LeaderboardType { get; set; }
        public List<SocialEvent.TournamentRewards> LeaderboardRewards { get; set; }

        protected DateTime GetServerTimestamp(World world)
        {
            // A client uses the connection's server time and falls back to local UTC when there is
            // no link or connection. The server uses its own UTC clock.
            return !SceneExtentions.IsServer(world) ? world.Client.CurrentClientLink?.Connection?.ServerTime ?? DateTime.UtcNow : DateTime.UtcNow;
        }

        public bool IsInProgress(World world)
        {
            if (world == null || world.Commander == null)
                return false;

            DateTime now = GetServerTimestamp(world);
            // The window is half-open. With StartDate 10:00 and EndDate 12:00, at 12:00 the event
            // is no longer in progress and IsFinished is already true.
            return StartDate <= now && EndDate > now;
        }

        public bool IsStarted(World world)
        {
            if (world == null || world.Commander == null)
                return false;

            DateTime now = GetServerTimestamp(world);
            return StartDate <= now;
        }

        public bool IsFinished(World world)
        {
            if (world == null || world.Commander == null)
                return false;

            DateTime now = GetServerTimestamp(world);
            return EndDate <= now;
        }

        public TimeSpan TimeLeft(World world)
        {
            if (world == null || world.Commander == null)
                return TimeSpan.Zero;

            // Before the start, this counts down to StartDate; during the event, it counts down to
            // EndDate. After the end, the difference is negative and is clamped to zero.
            TimeSpan timeLeft = IsInProgress(world) ? EndDate - GetServerTimestamp(world) : StartDate - GetServerTimestamp(world);
            return timeLeft.TotalSeconds >= 0 ? timeLeft : TimeSpan.Zero;
        }

		/// <summary>
		/// Identity, dates and leaderboard data come from the event; text and template version come
		/// from the template; priority comes from the caller. The base version always returns true.
		/// </summary>
		public virtual bool Initialize(SocialEvent osirisEvent, int priority, JObject template)
        {
            Id = osirisEvent.Id;
            Revision = osirisEvent.Revision;
            Lang = template.SafeGetString("lang");
            TemplateVersion = template.SafeGetInt("template_version");
            Title = template.SafeGetString("title");
            Description = template.SafeGetString("description");
            Priority = priority;
            StartDate = osirisEvent.StartDate;
            EndDate = osirisEvent.EndDate;
            SemName = osirisEvent.Name;
            LeaderboardType = osirisEvent.TournamentType;
            LeaderboardId = osirisEvent.LeaderboardId;
            LeaderboardRewards = osirisEvent.LeaderboardRewards;
            return true;
        }

        protected static List<Reward> ParseRewardList(JObject data, String key)
        {
            // A missing key gives an empty list. Otherwise, each array entry becomes a Reward
            // built from its item and quantity fields.
            JArray list = data.Value<JArray>(key);
            if (list != null)
                return (from r in list
                    select
                        new Reward()
                        {
                            Item = r.Value<string>("item"),
                            Quantity = r.Value<int>("quantity")
                        }).ToList();

            return new List<Reward>();
        }
    }
}
