/*
 * Holds automatch options and runs matchmaking requests. Each public property reads a default when
 * its backing field is null: Joins reads 3, ScoreMaxRange 100 and Fill 1. MakeAutomatchSettings
 * copies the nullable fields themselves, so an option never set reaches
 * MatchmakerService.Automatch as null rather than as that default. DoAutomatch builds the settings
 * from the session and passes them to the service. Automatch instead delegates to a Connection and
 * brackets the call with start and end events. Subclasses can override MakeAutomatchSettings to
 * add filters or a score, which the base builder leaves empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    [Component("Network/Matchmaking")]
    [KeepInHeadlessMode(true)]
    public class MatchmakingComponent : Component
    {
        /// <summary>
        /// StarAutomatch is raised before the connection call starts. EndAutomatch is raised from a
        /// finally block, so it fires even when the call throws or is cancelled.
        /// </summary>
        public event EventHandler StarAutomatch;
        public event EventHandler EndAutomatch;
        public string Automatcher { get => automatcher; set => automatcher = value; }
        /// <summary>
        /// Unlike the other options, the automatcher name is not nullable and starts as "dev", so a
        /// value is always sent.
        /// </summary>
        protected string automatcher { set; get; } = "dev";
        public string ServerType { get => serverType; set => serverType = value; }
        /// <summary>
        /// Reading Timeout as 0 does not mean 0 is sent: while the field is null, null is what
        /// MakeAutomatchSettings passes on.
        /// </summary>
        public int Timeout { get => timeout ?? 0; set => timeout = value; }
        public int Joins { get => joins ?? 3; set => joins = value; }
        public int ScoreMinRange { get => scoreMinRange ?? 0; set => scoreMinRange = value; }
        public int ScoreMaxRange { get => scoreMaxRange ?? 100; set => scoreMaxRange = value; }
        public bool ScoreEnabled { get => scoreEnabled ?? false; set => scoreEnabled = value; }
        public int Fill { get => fill ?? 1; set => fill = value; }
        public bool MidgameJoin { get => midgameJoin ?? false; set => midgameJoin = value; }
        public bool Instant { get => instant ?? false; set => instant = value; }

        protected string serverType { set; get; }
        protected int? timeout { set; get; }
        protected int? joins { set; get; }
        protected int? scoreMinRange { set; get; }
        protected int? scoreMaxRange { set; get; }
        protected bool? scoreEnabled { set; get; }
        protected int? fill { set; get; }
        protected bool? midgameJoin { set; get; }
        protected bool? instant { set; get; }

        public async Task<Room> Automatch(Connection connection, CancellationToken ct)
        {
            try
            {
                StarAutomatch?.Invoke(this, null);
                return await connection?.Automatch(ct);
            }
            finally
            {
                EndAutomatch?.Invoke(this, null);
            }
        }

        public virtual async Task<Room> DoAutomatch(Session session, CancellationToken ct)
        {
            // Settings are snapshotted per call, so property changes made while the request runs
            // do not affect it.
            var settings = MakeAutomatchSettings(session);

            // With the base builder, Filters is an empty dictionary and Score is null. Only an
            // override of MakeAutomatchSettings supplies them.
            return await session.GetService<MatchmakerService>().Automatch(
                settings.ServerType,
                settings.Automatcher,
                settings.RoomUser,
                settings.Timeout,
                settings.Filters,
                settings.Score,
                settings.ScoreMinRange,
                settings.ScoreMaxRange,
                settings.ScoreEnabled,
                settings.Fill,
                settings.MidgameJoin,
                settings.Joins,
                settings.Instant,
                ct);
        }

        /// <summary>
        /// Copies each backing field as-is, nulls included. The room user is built from the
        /// session's credential and FedId.
        /// </summary>
        protected virtual AutomatchSettings MakeAutomatchSettings(Session session)
        {
            return new AutomatchSettings
            {
                RoomUser = new RoomUser(session.Credential, session.FedId),
                Automatcher = this.automatcher,
                ServerType = this.serverType,
                Timeout = this.timeout,
                Joins = this.joins,
                ScoreMinRange = this.scoreMinRange,
                ScoreMaxRange = this.scoreMaxRange,
                ScoreEnabled = this.scoreEnabled,
                Fill = this.fill,
                MidgameJoin = this.midgameJoin,
                Instant = this.instant
            };
        }

        /// <summary>
        /// Carries the options for one automatch request. The nullable members keep "not set"
        /// distinct from an explicit value.
        /// </summary>
        protected class AutomatchSettings
        {
            public string Automatcher { get; set; }
            public string ServerType { get; set; }
            public RoomUser RoomUser { get; set; }
            public int? Timeout { get; set; }
            public int? Joins { get; set; }
            /// <summary>
            /// Starts as an empty dictionary so overrides can add filter entries without allocating
            /// one first.
            /// </summary>
            public Dictionary<string, object> Filters { get; set; } = new Dictionary<string, object>();
            public int? Score { get; set; }
            public int? ScoreMinRange { get; set; }
            public int? ScoreMaxRange { get; set; }
            public bool? ScoreEnabled { get; set; }
            public int? Fill { get; set; }
            public bool? MidgameJoin { get; set; }
            public bool? Instant { get; set; }
        }
    }
}
