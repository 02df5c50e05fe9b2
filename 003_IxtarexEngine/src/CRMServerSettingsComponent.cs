/*
 * Fetches game parameters from the CRM config endpoint on server worlds and exposes them as a
 * cached property, an event and an awaitable getter. OnStart launches RetrieveServerConfig, which
 * opens a game server session, requests the "game" config, merges the client-specific section over
 * the default one into GameParameters, then raises ServerConfigReceived. GetGameParametersAsync
 * returns the cached object when present and otherwise waits for that event. A 404 whose message
 * mentions a missing profile leads to creating an empty profile and retrying once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    using Ixtarex.Util;
    using Ixtarex.Aspects;
    using Newtonsoft.Json.Linq;

    [KeepInHeadlessMode(true)]

    /// <summary>
    /// Component in charge of retrieving the server configuration from the CRM
    /// </summary>
    [Component("Online Platform/Crm Server Settings")]
    [FastToken(null)]
    public class CRMServerSettingsComponent : Component, IFastAccess
    {
        static readonly string SERVER_CONFIG = "_ServerConfig";
        static readonly string DEFAULT_CONFIG_KEY = "default";

        /// <summary>
        /// The game configuration retrieved from the CRM
        /// </summary>
        public JObject GameParameters { get; set; } = null;

        /// <summary>
        /// Callers arriving before retrieval finishes get the first object raised by
        /// ServerConfigReceived; the wait ends as canceled if either the component's own
        /// CancellationToken or ct is canceled.
        /// </summary>
        public async Task<JObject> GetGameParametersAsync(CancellationToken ct)
        {
            if (GameParameters != null)
            {
                return GameParameters;
            }

            TaskCompletionSource<JObject> tcs = new TaskCompletionSource<JObject>();
            EventHandler<JObject> serverConfigReceived = null;

            try
            {
                // Linking both tokens lets either the component lifetime or the caller abort the
                // wait; the registration is disposed when the block exits.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, ct))
                using (var registration = cts.Token.Register(() =>
                {
                    tcs.TrySetCanceled();
                }))
                {
                    serverConfigReceived = (sender, e) => tcs.SetResult(e);
                    ServerConfigReceived += serverConfigReceived;
                    return await tcs.Task;
                }
            }
            finally
            {
                // Unsubscribing in finally removes the handler whether the task completed or was
                // canceled, so later raises never reach this completion source.
                ServerConfigReceived -= serverConfigReceived;
            }
        }

        public event EventHandler<JObject> ServerConfigReceived;

        public override void OnStart()
        {
            base.OnStart();

            if (World.IsServer())
            {
                // OnStart neither waits for nor inspects the result; consumers use
                // GetGameParametersAsync or the event instead.
                MoreAsync.FireAndForgetTask(RetrieveServerConfig(CancellationToken));
            }
            else
            {
                // This component is only required to be active on server worlds
                Enabled = false;
            }
        }

        /// <summary>
        /// Retrieves the server configuration
        /// </summary>
        /// <returns>A task with the result</returns>
        public async Task<ResultWithException> RetrieveServerConfig(CancellationToken ct, bool giveUpOnFailure = false)
        {
            var openSuccessfull = await World.Authentication.OpenGameServerSession(ct);
            // Cancellation thrown here is outside the try block and propagates to the caller,
            // whereas later cancellation checks are caught below and returned as an exception
            // result.
            ct.ThrowIfCancellationRequested();
            var serverSession = World.Authentication.Session;

            // A failed session open or a missing session yields false without sending any request.
            if (openSuccessfull.Succeeded && serverSession != null && !ct.IsCancellationRequested)
            {
                using (var crmConfigRequest = CrmApi.GetConfigRequest(World.Authentication.Session, "game", null))
                {
                    try
                    {
                        var response = await serverSession.Federation.SendRequest(crmConfigRequest, ct);
                        ct.ThrowIfCancellationRequested();
                        // A response whose status is not OK, or a null body, falls through to
                        // return false.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK && ct.IsCancellationRequested == false)
                        {
                            var responseStr = await response.Content.ReadAsStringAsync();
                            ct.ThrowIfCancellationRequested();
                            if (responseStr != null)
                            {
                                // the json structure should be like this
                                // {"_ServerConfig": { "default": { "param1": 42, "param2": 1337 }, "consortium1": { "param3": 21, "param4": 7331 } } }

                                //First get server config
                                var serverConfig = (Json.LoadObject(responseStr) as JToken)?.Value<JObject>(SERVER_CONFIG);

                                //Get default config
                                var gameParameters = (serverConfig as JToken)?.Value<JObject>(DEFAULT_CONFIG_KEY) ?? new JObject();

                                //Get custom config
                                var gameSpecificParameters = (serverConfig as JToken)?.Value<JObject>(GameApplication.Instance.ClientId) ?? new JObject();

                                //Merge custom over default
                                GameParameters = gameParameters;
                                (GameParameters as JContainer)?.Merge(gameSpecificParameters, new JsonMergeSettings
                                {
                                    MergeArrayHandling = MergeArrayHandling.Replace
                                }
                                );

                                // GameParameters is the default object merged in place, with
                                // arrays replaced rather than combined: default
                                // {"a":1,"list":[1,2]} plus client section {"list":[3]} becomes
                                // {"a":1,"list":[3]}. A missing section counts as an empty object.
                                ServerConfigReceived?.Invoke(this, GameParameters);
                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only a 404 from an online request on a still-open session is considered
                        // for the profile retry; every other failure, including cancellation, is
                        // returned as the exception.
                        if (serverSession.IsOpen && ex is IOnlineRequestException rex && rex.Response?.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            var errorMessage = await rex?.Response?.GetMessage();
                            // The giveUpOnFailure flag limits the retry to one: the recursive call
                            // passes true, so a second 404 is returned as-is.
                            if (giveUpOnFailure == false && ct.IsCancellationRequested == false && errorMessage?.Contains("needs a profile") == true)
                            {
                                // No profile for the user / game, create one and try again
                                if ((bool)await CreateDefaultProfile(ct) && ct.IsCancellationRequested == false)
                                    return await RetrieveServerConfig(ct, true);
                            }
                        }
                        return ex;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Creates an empty "{}" profile with the session's super credential and the game's profile
        /// selector; returns true on OK, the caught exception on failure, and false for any other
        /// status.
        /// </summary>
        protected async Task<ResultWithException> CreateDefaultProfile(CancellationToken ct)
        {
            using (var createProfileRequest = StorageApi.SetProfileRequest(World.Authentication.Session, World.Authentication.SuperCredential, "storage_ro storage_restricted", "{}", GameApplication.Instance.GameProfileSelector))
            {
                try
                {
                    var response = await World.Authentication.Session.Federation.SendRequest(createProfileRequest, ct);
                    ct.ThrowIfCancellationRequested();
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
                catch(Exception ex)
                {
                    return ex;
                }
            }

            return false;
        }
    }
}
