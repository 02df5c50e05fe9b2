namespace Ixtarex.OnlinePlatform
{
    using System;

    /// <summary>
    /// Available services in the default environment of your App.
    /// </summary>
    public struct OnlineService
    {
        /// <summary>
        /// Gets the environment switcher.
        /// </summary>
        public static OnlineService EnvironmentSwitcher { get { return environmentSwitcher; } }
        /// <summary>
        /// Gets the game portal.
        /// </summary>
        public static OnlineService GamePortal { get { return gameportal; } }
        /// <summary>
        /// Gets the ads agency.
        /// </summary>
        public static OnlineService AdsAgency { get { return adsAgency; } }
        /// <summary>
        /// Gets the marketing.
        /// </summary>
        public static OnlineService Marketing { get { return marketing; } }
        /// <summary>
        /// Gets the ecommerce.
        /// </summary>
        public static OnlineService Ecommerce { get { return ecommerce; } }
        /// <summary>
        /// Gets the crm iap.
        /// </summary>
        public static OnlineService CrmIap { get { return crmIap; } }
        /// <summary>
        /// Gets the tracking.
        /// </summary>
        public static OnlineService Tracking { get { return tracking; } }
        /// <summary>
        /// Gets the discovery.
        /// </summary>
        public static OnlineService Discovery { get { return discovery; } }
        /// <summary>
        /// Gets the authentication.
        /// </summary>
        public static OnlineService Authentication { get { return authentication; } }
        /// <summary>
        /// Gets the storage cloud.
        /// </summary>
        public static OnlineService Storage { get { return storage; } }
        /// <summary>
        /// Gets the leaderboard.
        /// </summary>
        public static OnlineService Leaderboard { get { return leaderboard; } }
        /// <summary>
        /// Gets the membership alert.
        /// </summary>
        public static OnlineService Alert { get { return alert; } }
        /// <summary>
        /// Gets the game configuration.
        /// </summary>
        public static OnlineService Configuration { get { return configuration; } }
        /// <summary>
        /// Gets the group chat.
        /// </summary>
        public static OnlineService GroupChat { get { return groupchat; } }
        /// <summary>
        /// Gets the lobby.
        /// </summary>
        public static OnlineService Lobby { get { return lobby; } }
        /// <summary>
        /// Gets the matchmaker.
        /// </summary>
        public static OnlineService Matchmaker { get { return matchmaker; } }
        /// <summary>
        /// Gets the message bus.
        /// </summary>
        public static OnlineService Message { get { return message; } }
        /// <summary>
        /// Gets the social.
        /// </summary>
        public static OnlineService Social { get { return social; } }
        /// <summary>
        /// Gets the asset service.
        /// </summary>
        public static OnlineService Asset { get { return asset; } }
        /// <summary>
        /// Gets the game stats.
        /// </summary>
        public static OnlineService GameStats { get { return gameStats; } }

        /// <summary>
        /// The wire name of the service; default(OnlineService) leaves it null, which ToString maps
        /// to an empty string.
        /// </summary>
        private string service;

        static readonly OnlineService environmentSwitcher = new OnlineService("eve");
        /// <summary>
        /// Services built with false are not federation services; IsFedService lets callers route
        /// them differently.
        /// </summary>
        static readonly OnlineService discovery = new OnlineService("pandora", false);

        static readonly OnlineService gameportal = new OnlineService("game_portal", false);
        static readonly OnlineService adsAgency = new OnlineService("ads_agency", false);
        static readonly OnlineService marketing = new OnlineService("marketing_site", false);
        static readonly OnlineService ecommerce = new OnlineService("ecomm_api_root", false);
        static readonly OnlineService crmIap = new OnlineService("crm_iap", false);
        static readonly OnlineService tracking = new OnlineService("etsv2", false);

        /// <summary>
        /// Services without a second argument default to federation services.
        /// </summary>
        static readonly OnlineService authentication = new OnlineService("auth");
        static readonly OnlineService storage = new OnlineService("storage");
        static readonly OnlineService leaderboard = new OnlineService("leaderboard");
        static readonly OnlineService alert = new OnlineService("alert");
        static readonly OnlineService configuration = new OnlineService("config");
        static readonly OnlineService groupchat = new OnlineService("groupchat");
        static readonly OnlineService lobby = new OnlineService("lobby");
        static readonly OnlineService matchmaker = new OnlineService("matchmaker");
        static readonly OnlineService message = new OnlineService("message");
        static readonly OnlineService social = new OnlineService("social");
        static readonly OnlineService asset = new OnlineService("asset");
        static readonly OnlineService gameStats = new OnlineService("game_stats");

        /// <summary>
        /// Determines whether this instance is service of Federation.
        /// </summary>
        /// <value><c>true</c> if this instance is fed service; otherwise, <c>false</c>.</value>
        internal bool IsFedService { get; private set; }

        /// <summary>
        /// Private so that instances come only from the static set or FromName, keeping the name
        /// and flag fixed together.
        /// </summary>
        OnlineService(string service, bool fedService = true)
        {
            this.service = service;
            this.IsFedService = fedService;
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="Ixtarex.OnlinePlatform.OnlineService"/> to <see cref="System.String"/>.
        /// </summary>
        /// <returns>The result of the conversion.</returns>
        /// <param name="service">Online service.</param>
        public static implicit operator string(OnlineService service)
        {
            // Lets an OnlineService be passed wherever a service name string is expected; for a
            // default instance this yields null, unlike ToString.
            return service.service;
        }

        /// <summary>
        /// Create a new service from the name of the service, not available in fed.
        /// </summary>
        /// <param name="service">Service name.</param>
        /// <returns>Online platform service</returns>
        public static OnlineService FromName(string service) => new OnlineService(service);

        /// <summary>
        /// Converts this instance to string.
        /// </summary>
        /// <returns>This instance's string.</returns>
        public override string ToString()
        {
            // Null name becomes empty so formatting never prints or throws on a default struct.
            return service ?? "";
        }
    }
}
