/*
 * Holds the client's connection settings: the client mode plus the server, matchmaking, room, SSH,
 * timeout and ping values that go with it. Private boolean predicates are named in VisibleIf
 * attributes, so each option is tied to the ClientMode values it belongs to. Properties marked
 * SerializeIgnore are tagged to be left out of serialization. CopyFrom copies every setting from
 * another instance into this one, rebuilding the dictionaries and timeout list in place rather
 * than sharing them. The two exception types give installation faults and duplicate client/engine
 * connections their own catchable types.
 */
namespace Ixtarex.Engine
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using OnlinePlatform;
    using Ixtarex.Templates;
    using Util;
    using System.Linq;

    /// <summary>
    /// Holds all settings needed by the client to connect to the server.
    /// </summary>
    public class ClientSettings
    {
		/// <summary>
		/// Copies field by field into the existing object, so callers holding this instance see the
		/// new values. A null argument throws NullReferenceException at the first read. The
		/// collections are cleared and refilled rather than replaced, so this keeps its own
		/// dictionary and list objects, but the values inside them are the same references as in
		/// other. Passing this instance as other leaves every collection empty, because Clear
		/// empties the source before it is read.
		/// </summary>
		public void CopyFrom(ClientSettings other)
		{
		  this.AllowP2P                         = other.AllowP2P;
		  this.AutoLaunchGame                   = other.AutoLaunchGame;
		  this.AutomatchEmbeddedDelayMS         = other.AutomatchEmbeddedDelayMS;
		  // Clearing first matters because Dictionary.Add throws on a key that is already present;
		  // without it, copying into an already filled instance would fail on the first shared
		  // key.
		  this.MatchmakingFilters.Clear();
		  other.MatchmakingFilters.ForEach(x => this.MatchmakingFilters.Add(x.Key, x.Value));
		  this.ChannelFallbackTimeout           = other.ChannelFallbackTimeout;
		  this.ClientMode                       = other.ClientMode;
		  // TimeoutEntry is a struct, so AddRange stores independent copies of each entry.
		  this.CustomControlRequestTimeout.Clear();
		  this.CustomControlRequestTimeout.AddRange(other.CustomControlRequestTimeout);
		  // The password is copied through DecryptedPassword, whose getter reads
		  // other.PasswordEncrypted and whose setter writes this.PasswordEncrypted, so only the
		  // stored field changes.
		  this.DecryptedPassword                = other.DecryptedPassword;
		  this.DefaultControlRequestTimeout     = other.DefaultControlRequestTimeout;
		  this.EnableReliableChannel            = other.EnableReliableChannel;
		  this.EnableUnreliableChannel          = other.EnableUnreliableChannel;
		  this.MatchmakingFilters.Clear();
		  other.MatchmakingFilters.ForEach(x => this.MatchmakingFilters.Add(x.Key, x.Value));
		  this.FindRoomFilters.Clear();
		  other.FindRoomFilters.ForEach(x => this.FindRoomFilters.Add(x.Key, x.Value));
		  this.FindRoomLimit                    = other.FindRoomLimit;
		  this.FindRoomRecurringDelay           = other.FindRoomRecurringDelay;
		  this.GetRoomInfoRecurringDelay        = other.GetRoomInfoRecurringDelay;
		  this.Host                             = other.Host;
		  this.InitialLevel                     = other.InitialLevel;
		  this.LoadFromCurrentLevel             = other.LoadFromCurrentLevel;
		  this.LobbyHost                        = other.LobbyHost;
		  this.LobbyPort                        = other.LobbyPort;
		  this.Matcher                          = other.Matcher;
		  this.MaxConnections                   = other.MaxConnections;
		  this.PingMaxRetries                   = other.PingMaxRetries;
		  this.PingRecurringDelay               = other.PingRecurringDelay;
		  this.PingSlowFrameThresholdMilliseconds = other.PingSlowFrameThresholdMilliseconds;
		  this.RoomId                           = other.RoomId;
		  // RoomInfo is cleared here but refilled two lines down, after RoomUser; the order
		  // between them does not matter since neither reads the other.
		  this.RoomInfo.Clear();
		  this.RoomUser                         = other.RoomUser;
		  other.RoomInfo.ForEach(x => this.RoomInfo.Add(x.Key, x.Value));
		  this.RTTSampleCount                   = other.RTTSampleCount;
		  this.ServerIp                         = other.ServerIp;
		  this.ServerPath                       = other.ServerPath;
		  this.ServerPort                       = other.ServerPort;
		  this.ServerType                       = other.ServerType;
		  this.StartSynchronizationUponConnection  = other.StartSynchronizationUponConnection;
		  this.Username                         = other.Username;
		}
		
		/// <summary>
        /// Type of client. Determines which client component is used to control the engine.
        /// </summary>
        [Category("ClientMode")]
        public ClientComponent.ClientMode ClientMode { get; set; }

        /// <summary>
        /// IP address of remote server. Also used when ClientMode.Embedded.
        /// </summary>
        [Category("Options"), VisibleIf(nameof(ShowServerIp))]
        public string ServerIp { get; set; }

        /// <summary>
        /// Port of remote server. Also used when ClientMode.Embedded.
        /// </summary>
        [Category("Options"), VisibleIf(nameof(ShowServerPort))]
        public int ServerPort { get; set; }

        /// <summary>
        /// Type of the server. Used if ClientMode is Automatch or QuickLaunch.
        /// </summary>
        [Category("Options"), VisibleIf(nameof(ShowServerType))]
        public string ServerType { get; set; }

        /// <summary>
        /// Name of the matcher instance to use. Used only if ClientMode is Automatch.
        /// </summary>
        [Category("Options"), VisibleIf(nameof(ShowMatcher))]
        public string Matcher { get; set; }

        /// <summary>
        /// Builds a new list from MatchmakingFilters on every read, so editing the returned list
        /// never changes the dictionary; shown only in Automatch mode.
        /// </summary>
        [SerializeIgnore, Category("Options"), VisibleIf(nameof(ShowMatchmakingOptions))]
        public List<KeyValuePair<string, object>> AutomatchFilterList { get { return MatchmakingFilters.ToList(); } }

        /// <summary>
        /// If set, client will request creation of reliable channel upon connection.
        /// </summary>
        [Category("Options"), SerializeIgnore]
        public bool EnableReliableChannel { get; set; }

        /// <summary>
        /// If set, client will request creation of unreliable channel upon connection.
        /// </summary>
        [Category("Options"), SerializeIgnore]
        public bool EnableUnreliableChannel { get; set; }

        /// <summary>
        /// If set, client will load a level at startup. Also used when <see cref="ClientMode"/> is Embedded.
        /// </summary>
        [Category("Options"), Util.FileName("Level", "*.level"), VisibleIf(nameof(ShowInitialLevel))]
        public string InitialLevel { get; set; }

        /// <summary>
        /// Determines how many clients can connect to the embedded server. Used if <see cref="ClientMode"/> is Embedded or Automatch.
        /// </summary>
        [Category("Options"), VisibleIf(nameof(ShowMaxConnections))]
        public int MaxConnections { get; set; }

        /// <summary>
        /// Has no VisibleIf condition, so it is offered in every client mode.
        /// </summary>
        [Category("P2P")]
        public bool AllowP2P { get; set; }

        /// <summary>
        /// Username for SSH connection.
        /// </summary>
        [Category("SSH"), VisibleIf(nameof(ShowSSHOptions))]
        public string Username { get; set; }

        /// <summary>
        /// Password for SSH connection (for decrypted - debug only).
        /// </summary>
        [Category("SSH"), SerializeIgnore, TemplateIgnore(true)]
        public string Password { get { return new string('*', (DecryptedPassword ?? string.Empty).Length); } set { DecryptedPassword = value; } }

        /// <summary>
        /// Encrypted password for SSH connection.
        /// </summary>
        [Category("SSH"), VisibleIf(nameof(DoNotShow)), SerializeIgnore]
        public string PasswordEncrypted { get; set; }

        /// <summary>
        /// Handles encryption and decryption of passord transparently
        /// </summary>
        [Category("SSH"), SerializeIgnore, Browsable(false), TemplateIgnore(true), VisibleIf(nameof(DoNotShow))]
        public string DecryptedPassword
        {
            // Every read passes PasswordEncrypted through DecryptPassword. Password shows this
            // value masked with one asterisk per character, so a six-character value appears as
            // six asterisks and null appears as an empty string.
            get { return DecryptPassword(PasswordEncrypted); }
            // Writes go straight into PasswordEncrypted; there is no separate backing field for
            // the plain value.
            set { PasswordEncrypted = EncryptPassword(value); }
        }

        /// <summary>
        /// Called by the DecryptedPassword setter; its result is what PasswordEncrypted stores.
        /// </summary>
        [Browsable(false), VisibleIf(nameof(DoNotShow))]
        static private string EncryptPassword(string password)
        {
            return password;
        }

        static private string DecryptPassword(string encryptedPassword)
        {
            return encryptedPassword;
        }
        
        /// <summary>
        /// Delay between control server's automatch starting and engine automatch starting.
        /// </summary>
        public int AutomatchEmbeddedDelayMS { get; set; }

        /// <summary>
        /// Information about the local user used to build the RoomUser.
        /// </summary>
        [Category("Options"), SerializeIgnore, VisibleIf(nameof(DoNotShow))]
        public RoomUser RoomUser { get; set; }

        /// <summary>
        /// Returns a fresh snapshot of RoomInfo, visible only in CreateRoom mode; changes to the
        /// list are not written back.
        /// </summary>
        [Category("Options"), VisibleIf(nameof(ShowCreateRoomOptions)), SerializeIgnore]
        public List<KeyValuePair<string, object>> RoomInfoList { get { return RoomInfo.ToList(); } }

        /// <summary>
        /// Shown only in CreateRoom mode, next to the room information it would launch with.
        /// </summary>
        [SerializeIgnore, Category("Options"), VisibleIf(nameof(ShowCreateRoomOptions))]
        public bool AutoLaunchGame { get; set; }

        /// <summary>
        /// Snapshot of FindRoomFilters, shown in CreateRoom and JoinRoom modes; edits to the
        /// returned list are discarded.
        /// </summary>
        [SerializeIgnore, Category("Options"), VisibleIf(nameof(ShowFindRoomOptions))]
        public List<KeyValuePair<string, object>> FindRoomFilterList { get { return FindRoomFilters.ToList(); } }

        /// <summary>
        /// RoomId, LobbyHost and LobbyPort are shown together, only in JoinRoom mode.
        /// </summary>
        [SerializeIgnore, Category("Options"), VisibleIf(nameof(ShowJoinRoomOptions))]
        public string RoomId { get; set; }

        [SerializeIgnore, Category("Options"), VisibleIf(nameof(ShowJoinRoomOptions))]
        public string LobbyHost { get; set; }

        [SerializeIgnore, Category("Options"), VisibleIf(nameof(ShowJoinRoomOptions))]
        public int LobbyPort { get; set; }
        
        /// <summary>
        /// These predicates are passed by name to VisibleIf and read only ClientMode, except
        /// ShowInitialLevel, which also reads LoadFromCurrentLevel. ServerIp is tied to Remote
        /// alone.
        /// </summary>
        private bool ShowServerIp { get { return ClientMode == ClientComponent.ClientMode.Remote; } }
        /// <summary>
        /// ServerPort is tied to both Remote and Embedded.
        /// </summary>
        private bool ShowServerPort { get { return ClientMode == ClientComponent.ClientMode.Remote || ClientMode == ClientComponent.ClientMode.Embedded; } }
        private bool ShowServerType { get { return ClientMode == ClientComponent.ClientMode.QuickLaunch || ClientMode == ClientComponent.ClientMode.Automatch; } }
        private bool ShowMatcher { get { return ClientMode == ClientComponent.ClientMode.Automatch; } }
        private bool ShowMatchmakingOptions { get { return ClientMode == ClientComponent.ClientMode.Automatch; } }
        private bool ShowGetRoomOnServer { get { return ClientMode == ClientComponent.ClientMode.QuickLaunch || ClientMode == ClientComponent.ClientMode.Automatch; } }
        private bool ShowLoadFromCurrentLevel { get { return ClientMode == ClientComponent.ClientMode.Embedded; } }
        /// <summary>
        /// Requires Embedded mode and LoadFromCurrentLevel false. With the default
        /// LoadFromCurrentLevel of true, InitialLevel stays hidden in Embedded mode until that flag
        /// is cleared.
        /// </summary>
        private bool ShowInitialLevel { get { return ClientMode == ClientComponent.ClientMode.Embedded && !LoadFromCurrentLevel; } }
        /// <summary>
        /// MaxConnections is tied to Embedded mode only.
        /// </summary>
        private bool ShowMaxConnections { get { return ClientMode == ClientComponent.ClientMode.Embedded; } }
        private bool ShowSSHOptions { get { return ClientMode == ClientComponent.ClientMode.SSH; } }
        private bool ShowCreateRoomOptions { get { return ClientMode == ClientComponent.ClientMode.CreateRoom; } }
        private bool ShowJoinRoomOptions { get { return ClientMode == ClientComponent.ClientMode.JoinRoom; } }
        /// <summary>
        /// Find-room and get-room-info options share the same two modes, CreateRoom and JoinRoom.
        /// </summary>
        private bool ShowFindRoomOptions { get { return ClientMode == ClientComponent.ClientMode.CreateRoom || ClientMode == ClientComponent.ClientMode.JoinRoom; } }
        private bool ShowGetRoomInfoOptions { get { return ClientMode == ClientComponent.ClientMode.CreateRoom || ClientMode == ClientComponent.ClientMode.JoinRoom; } }
        /// <summary>
        /// Returns false in every mode, so members tagged with it have a visibility condition that
        /// is never met.
        /// </summary>
        private bool DoNotShow { get { return false; } }

        /// <summary>
        /// Defaults to true and is excluded from serialization, so a deserialized instance keeps
        /// this default.
        /// </summary>
        [Category("Options"), SerializeIgnore]
        public bool StartSynchronizationUponConnection { get; set; } = true;

        /// <summary>
        /// Default used for control requests; entries in CustomControlRequestTimeout carry
        /// per-request values.
        /// </summary>
        [Category("Timeout")]
        public int DefaultControlRequestTimeout { get; set; } = 20000;

        /// <summary>
        /// Timeout after which a control request is considered failed and an error message is notified to the user.
        /// </summary>
        public struct TimeoutEntry
        {
            /// <summary>
            /// A default TimeoutEntry has a null RequestName and a Timeout of 0.
            /// </summary>
            public string RequestName { get; set; }
            public int Timeout { get; set; }
        }

        /// <summary>
        /// Because TimeoutEntry is a struct, reading an element from this list yields a copy;
        /// changing one requires writing a new value back at its index.
        /// </summary>
        [Category("Timeout"), SerializeIgnore]
        public List<TimeoutEntry> CustomControlRequestTimeout { get; set; } = new List<TimeoutEntry>();

        /// <summary>
        /// Starts as an empty dictionary so CopyFrom and AutomatchFilterList can use it without a
        /// null check; assigning null through the public setter would make both throw.
        /// </summary>
        [SerializeIgnore, VisibleIf(nameof(DoNotShow)), Category("Options")]
        public Dictionary<string, object> MatchmakingFilters { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Same rule as MatchmakingFilters: RoomInfoList and CopyFrom both expect a non-null
        /// dictionary.
        /// </summary>
        [SerializeIgnore, VisibleIf(nameof(DoNotShow)), Category("Options")]
        public Dictionary<string, object> RoomInfo { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Same rule again: FindRoomFilterList and CopyFrom both expect a non-null dictionary.
        /// </summary>
        [SerializeIgnore, VisibleIf(nameof(DoNotShow)), Category("Options")]
        public Dictionary<string, object> FindRoomFilters { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Host and ServerPath are shown only in SSH mode, together with Username.
        /// </summary>
        [Category("SSH"), VisibleIf(nameof(ShowSSHOptions))]
        public string Host { get; set; } = "alpha01.mdc.example";

        [Category("SSH"), VisibleIf(nameof(ShowSSHOptions))]
        public string ServerPath { get; set; } = "opt/data/gameserver/games";

        /// <summary>
        /// Has no Category or VisibleIf attribute; its default matches
        /// DefaultControlRequestTimeout.
        /// </summary>
        public int ChannelFallbackTimeout { get; set; } = 20000;

        /// <summary>
        /// Defaults to true, which keeps InitialLevel hidden; see ShowInitialLevel.
        /// </summary>
        [Category("Options"), VisibleIf(nameof(ShowLoadFromCurrentLevel))]
        public bool LoadFromCurrentLevel { get; set; } = true;

        [Category("Timeout")]
        public int PingRecurringDelay { get; set; } = 10000;

        [Category("Timeout")]
        public int PingMaxRetries { get; set; } = 3;

        /// <summary>
        /// The only ping value whose name states its unit, milliseconds.
        /// </summary>
        [Category("Timeout")]
        public int PingSlowFrameThresholdMilliseconds { get; set; } = 4000;

        [Category("Options")]
        public int RTTSampleCount { get; set; } = 3;

        /// <summary>
        /// FindRoomLimit and FindRoomRecurringDelay are excluded from serialization, so they return
        /// to 10 and 1000 on a new instance.
        /// </summary>
        [SerializeIgnore, Category("Options"), VisibleIf(nameof(ShowFindRoomOptions))]
        public int FindRoomLimit { get; set; } = 10;

        [SerializeIgnore, Category("Options"), VisibleIf(nameof(ShowFindRoomOptions))]
        public int FindRoomRecurringDelay { get; set; } = 1000;

        /// <summary>
        /// Defaults to 500 and shares the CreateRoom and JoinRoom visibility with the find-room
        /// options.
        /// </summary>
        [SerializeIgnore, Category("Options"), VisibleIf(nameof(ShowGetRoomInfoOptions))]
        public int GetRoomInfoRecurringDelay { get; set; } = 500;

        [SerializeIgnore]
        static private System.Guid iv = new System.Guid("{89702B1B-4EE2-4703-BE15-7EC5D67CD0D0}");
    }
}
