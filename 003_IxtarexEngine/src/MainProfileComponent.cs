/*
 * Tracks a profile's alias, developer flag, game version and play time, and adds the unsaved play
 * time to the stored standard profile on save. Play time has three parts: the persisted tick
 * count, time folded into playtime by Apply since the last save, and the live interval since the
 * started stamp. On the server, Init hooks connection close, pause and resume events; only this
 * profile's own connection stops or restarts its clock, while pause and resume toggle EnableSave
 * for any connection. A name-to-token map and two switch methods give numbered access to members,
 * and deeper levels go to the base class.
 */
using System;
using System.Threading.Tasks;
using Ixtarex.Util;
using Ixtarex.OnlinePlatform;
using Ixtarex.Templates;
using Ixtarex.Aspects;
using Ixtarex.Logs;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Ixtarex.Engine
{
    public class MainProfileComponent : ProfileComponent, IFastAccess
    {
        /// <summary>
        /// Creates a new instance of <c>MainProfileComponent</c>
        /// </summary>
        public MainProfileComponent()
        {
            // On a new instance started is still default, so Reset adds nothing to the saved total
            // and only stamps the start time and clears playtime.
            this.Reset();
        }

        /// <summary>
        /// The alias of the profile. This makes it easier to identify the user to some extent.
        /// </summary>
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public string Alias
        {
            get
            {
                return alias;
            }
            set
            {
                this.NotifySet(ref alias, value);
            }
        }

        /// <summary>
        /// This profile user is a technical user and should not be taken into account in game.
        /// </summary>
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public virtual bool IsDeveloper
        {
            get
            {
                return this.isDevelopper;
            }
            set
            {
                this.NotifySet(ref this.isDevelopper, value);
            }
        }

        /// <summary>
        /// The version of the game being used by the player.
        /// </summary>
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public string GameVersion
        {
            get
            {
                return this.gameVersion;
            }
            set
            {
                this.NotifySet(ref this.gameVersion, value);
            }
        }

        private TimeSpan playtimeSinceLastSave
        {
            get
            {
                // Live interval plus folded time; for example, started 10 minutes ago with 5
                // minutes in playtime gives 15 minutes.
                return DateTime.UtcNow - this.started + this.playtime;
            }
        }

        public TimeSpan TotalPlayTime
        {
            get
            {
                // TotalPlayTimeSaved holds ticks, so it is wrapped in a TimeSpan; for example, 1
                // hour saved plus 15 unsaved minutes reads 1:15:00.
                return new TimeSpan(this.TotalPlayTimeSaved) + this.playtimeSinceLastSave;
            }
        }

        /// <summary>
        /// The recorded play time in the game
        /// </summary>
        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public long TotalPlayTimeSaved
        {
            get
            {
                return totalPlayTimeSaved;
            }
            set
            {
                this.NotifySet(ref this.totalPlayTimeSaved, value);
            }
        }

        private void Reset()
        {
            // Skips accumulation while no start has been stamped; otherwise the default DateTime
            // would yield a span reaching back to year 1.
            if (started != default(DateTime)) 
            {
                // Moves the unsaved time into the persisted count through the property setter, so
                // the change goes through NotifySet.
                this.TotalPlayTimeSaved = this.TotalPlayTimeSaved + this.playtimeSinceLastSave.Ticks;
            }

            started = DateTime.UtcNow;
            playtime = TimeSpan.Zero;
        }

        private void Apply()
        {
            // Folds the elapsed interval into playtime and restamps started, so the total is
            // unchanged at this moment; when Server_ResumingServer later restamps started, the
            // paused interval is left out.
            if(started != default(DateTime))
            {
                playtime += DateTime.UtcNow - started;
                started = DateTime.UtcNow;
            }
        }

        bool IsMine(Connection c)
        {
            // String equality compares values, and two null ids also count as a match.
            return (string) c.FedId == (string) this.FedId;
        }

        private async Task SaveStandard(CancellationToken ct)
        {
            var profile = await base.Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
            // Checked after the fetch so that a cancelled save stops before PrepareStandard resets
            // the counters.
            ct.ThrowIfCancellationRequested();
            // PrepareStandard runs before profile.Save, so the counters are already reset even if
            // the save then throws.
            PrepareStandard(profile);
            await profile.Save(ct);
        }      

        /// <summary>
        /// Override this to put your own preparation routine prior to the save
        /// </summary>
        /// <param name="profile"></param>
        protected virtual void PrepareStandard(StandardProfile profile)
        {
            // we store the playtime
            profile.TotalPlaytime = profile.TotalPlaytime + this.playtimeSinceLastSave;
            // Reset adds the same unsaved time to TotalPlayTimeSaved and zeroes the unsaved part,
            // so the next save does not add this interval again; an override that skips this base
            // method skips both steps.
            this.Reset();
        }

        /// <summary>
        /// Hooks the server events when running on the server.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            // Only the server hooks these events; elsewhere started keeps the stamp set by the
            // constructor.
            if (this.World.IsServer())
            {
                // started as the server is starting
                this.started = DateTime.UtcNow;

                // track connection events
                this.World.Server.ConnectionClosed += this.Server_ConnectionClosed;
                this.World.Server.PausingServer += this.Server_PausingServer;
                this.World.Server.ResumingServer += this.Server_ResumingServer;
            }
        }

        /// <summary>
        /// Cleanup event they are not forgotten somewhere. Note that this is not 100% safe heere.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Uses the same condition as Init so that the handlers removed match the ones added.
            if (this.World.IsServer())
            {
                this.World.Server.ConnectionClosed -= this.Server_ConnectionClosed;
                this.World.Server.PausingServer -= this.Server_PausingServer;
                this.World.Server.ResumingServer -= this.Server_ResumingServer;
            }
        }

        void Server_ResumingServer(object sender, Connection e)
        {
            // Restarting the clock only for this profile's connection keeps the paused interval
            // out of the play time.
            if (IsMine(e))
            {
                this.started = DateTime.UtcNow;
            }
            // Saving is re-enabled on any connection's resume, not only this profile's.
            this.EnableSave = true;
        }

        void Server_PausingServer(object sender, Connection e)
        {
            if (IsMine(e))
            {
                Apply();
            }
            // Saving is disabled on any connection's pause, even when the clock is left running.
            this.EnableSave = false;
        }

        void Server_ConnectionClosed(object sender, Connection e)
        {
            if (IsMine(e))
            {
                // started is restamped rather than cleared, so time after the close still accrues
                // toward playtimeSinceLastSave.
                this.Apply();
            }
        }

        protected override async Task DoSaveProfile(CancellationToken ct)
        {
            try
            {
                // Any exception, cancellation included, is discarded, so the returned task always
                // completes normally.
                await SaveStandard(ct);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Synchronized on a static method locks the type, so concurrent callers build the map only
        /// once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int __fastTokenEncoder(FastTokenKey fastTokenKey, int level)
        {
            if (__assemblyFastTokenEncodeMap == null )
            {
                __assemblyFastTokenEncodeMap =
                new System.Collections.Generic.Dictionary<FastTokenKey, int>(12)
                {
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "started"), 1},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "playtime"), 2},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "alias"), 3},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "isDevelopper"), 4},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "gameVersion"), 5},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "totalPlayTimeSaved"), 6},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "Alias"), 7},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "IsDeveloper"), 8},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "GameVersion"), 9},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "playtimeSinceLastSave"), 10},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "TotalPlayTime"), 11},
                    {new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MainProfileComponent", "TotalPlayTimeSaved"), 12}
                };
            }

            int v;

            // A known name gets the level packed into bits 24 and up; for example, "alias" at
            // level 1 gives 3 | (1 << 24) = 16777219, while unknown names are passed to the base
            // encoder with level + 1.
            if (!__assemblyFastTokenEncodeMap.TryGetValue(fastTokenKey, out v))
                v = ProfileComponent.GetFastToken(fastTokenKey, level + 1);
            else
                v |= (level << 24);
            return v;
        }
        /// <summary>
        /// Built on first use by __fastTokenEncoder and never cleared.
        /// </summary>
        private static System.Collections.Generic.Dictionary<FastTokenKey, int> __assemblyFastTokenEncodeMap;
        // sync variables
        private DateTime started;
        private TimeSpan playtime;
        private string alias;
        private bool isDevelopper;
        private string gameVersion;
        private long totalPlayTimeSaved;
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            // Level 0 addresses this class; higher levels are passed to the base with the level
            // reduced by one.
            if (level != 0) {base.SetBaseFastValue(token, level - 1, value);return;}
            switch (token)
            {
                // Tokens 10 and 11 are computed properties, so writes to them are ignored.
                case 10: break;
                case 11: break;
                // Tokens 1 to 6 write backing fields directly and bypass NotifySet; tokens 7 to 9
                // and 12 go through the setters.
                case 1: started = (DateTime)value; break;
                case 2: playtime = (TimeSpan)value; break;
                case 3: alias = (string)value; break;
                case 4: isDevelopper = (bool)value; break;
                case 5: gameVersion = (string)value; break;
                case 6: totalPlayTimeSaved = (long)value; break;
                case 7: Alias = (string)value; break;
                case 8: IsDeveloper = (bool)value; break;
                case 9: GameVersion = (string)value; break;
                case 12: this.TotalPlayTimeSaved = (long)value; break;
                // Any token outside 1 to 12 throws a FastAccessException.
                default: throw new FastAccessException(token);
            }
        }
        object IFastAccess.GetFastValue(int token, int level)
        {
            if (level != 0) return base.GetBaseFastValue(token, level - 1);
            switch (token)
            {
                case 1: return started;
                case 2: return playtime;
                case 3: return alias;
                case 4: return isDevelopper;
                case 5: return gameVersion;
                case 6: return totalPlayTimeSaved;
                case 7: return Alias;
                case 8: return IsDeveloper;
                case 9: return GameVersion;
                // Computed values are read live, so each read reflects the current UTC time.
                case 10: return this.playtimeSinceLastSave;
                case 11: return this.TotalPlayTime;
                case 12: return this.TotalPlayTimeSaved;
                default: throw new FastAccessException(token);
            }
        }
    }

  }
