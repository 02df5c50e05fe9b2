/*
 * Builds the query of a hit on the marketing site and sends it through the federation session of
 * the world's authentication. Each Add* method puts one named value into the base message's
 * parameters, read from the running GameApplication, from the authentication's device id or from
 * the caller. GetRedirectLink is the call that sends the request, so every Add* call meant for a
 * hit has to come before it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A hit on the marketing site: a GET of marketingUrl + directory whose query carries what the
    /// Add* methods add about the game, the player and the device.
    /// </summary>
    public class HitsFedRequestMessage : FedRequestMessage
    {
        private readonly World world;

        /// <summary>
        /// The trailing slashes of marketingUrl are trimmed before one slash is added, so "base/"
        /// and "base//" with "hits" both give "base/hits". The session is null when the world has
        /// no authentication.
        /// </summary>
        public HitsFedRequestMessage(World world, string marketingUrl, string directory)
            : base(marketingUrl.TrimEnd('/') + "/" + directory, world.Authentication?.Session)
        {
            this.world = world;
        }

        /// <summary>
        /// Read on each use, so each value comes from the application instance current at the time
        /// of the Add* call.
        /// </summary>
        private static GameApplication App => GameApplication.Instance;

        /// <summary>
        /// TryAdd keeps the first value given for a key; AddGame and AddPromotedGame share "game",
        /// so whichever is called first wins.
        /// </summary>
        private void Add(string key, object value)
        {
            Parameters.TryAdd(key, value);
        }

        public void AddGame() => Add("game", App.Game);
        public void AddPromotedGame(string promotedGame) => Add("game", promotedGame);
        public void AddFrom() => Add("from", App.GameCode);
        public void AddType(string type) => Add("type", type);
        public void AddCtg(string ctg) => Add("ctg", ctg);
        public void AddOperator() => Add("op", App.GGI);
        public void AddPP() => Add("pp", PlatformInfo.CurrentPlatform.ToString());
        public void AddClientId() => Add("clientid", App.ClientId);
        /// <summary>
        /// ver, gver and game_ver all carry the same application version under three keys.
        /// </summary>
        public void AddVersion() => Add("ver", App.Version);
        public void AddGVersion() => Add("gver", App.Version);
        public void AddGameVersion() => Add("game_ver", App.Version);
        public void AddIgpVersion() => Add("igp_ver", GameApplication.IgpVersion);
        public void AddLanguage() => Add("lg", App.LanguageCode);
        public void AddCountry() => Add("country", App.Country);
        public void AddDevice() => Add("d", App.Device);
        public void AddFirmware() => Add("f", App.Firmware);
        public void AddInstallDate() => Add("install_date", App.InstallDate);
        /// <summary>
        /// The device's local time when the hit is built, not when it is sent.
        /// </summary>
        public void AddDeviceDate() => Add("device_date", DateTime.Now.ToISO8601());
        public void AddJailBroken() => Add("jb", App.JailBroken);
        public void AddIdfa() => Add("idfa", App.Idfa);
        public void AddIdfv() => Add("idfv", App.Idfv);
        public void AddIdfaOptout() => Add("idfa_optout", App.IdfaOptout);
        public void AddAge() => Add("age", App.Age);
        public void AddGender() => Add("gender", App.Gender);
        public void AddResume() => Add("resume", 1);
        public void AddOfflineLaunches() => Add("offline_launches", App.OfflineLaunches);
        public void AddUniqueDeviceIdentifier() => Add("udid", DeviceId);
        public void AddAndroidOS() => Add("android_os", App.Firmware);
        public void AddAndroidUDID() => Add("android_udid", DeviceId);
        public void AddAndroidHDIDFV() => Add("hdidfv", App.Idfv);
        public void AddAndroidUID() => Add("android_uid", App.Pid);

        /// <summary>
        /// The device id once the authentication has it, else nothing.
        /// </summary>
        private string DeviceId
        {
            get
            {
                var deviceId = world.Authentication?.DeviceId;
                // Never waits: a device-id task that is still running, faulted or cancelled gives
                // null, just as a missing authentication does.
                return deviceId != null && deviceId.Status == TaskStatus.RanToCompletion ? deviceId.Result : null;
            }
        }

        /// <summary>
        /// Sends the hit and gives the address the site redirected it to, or null when the site
        /// did not answer with success.
        /// </summary>
        public async Task<string> GetRedirectLink(CancellationToken ct)
        {
            HttpResponseMessage response = await world.Authentication.Session.Federation.SendRequest(this, ct);
            // The address is read from the request message attached to the response, so a hit that
            // was not redirected gives its own address.
            return response.IsSuccessStatusCode ? response.RequestMessage?.RequestUri?.ToString() : null;
        }
    }
}
