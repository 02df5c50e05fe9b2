/*
 * DownloadableAsset decides whether an asset named by a string must be fetched. If so, it starts a
 * background download through the world's AssetsComponent and reports the outcome through
 * OnSuccess, OnError and OnFinally. Those handlers are cleared after every attempt, so they must
 * be attached again before each call. AssetsComponent serves the download on the client: it
 * returns the cached copy when its SHA-256 matches the hash from the online assets service, and
 * otherwise downloads the file and writes it into the cache under Subdirectory. GetAssetPath then
 * resolves where the asset lives, and the component also redeems coupons, locally or through a
 * remote request.
 */
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Engine
{
    public class DownloadableAsset
    {
        public bool SearchInData { get; set; } = true;

        public bool CheckAssetForModification { get; set; } = true;

        public DownloadableAsset() { }
        public DownloadableAsset(string asset, bool searchInData = true, bool checkForModifications = true)
        {
            Asset = asset;
            SearchInData = searchInData;
            CheckAssetForModification = checkForModifications;
        }

        public string Asset { get; set; }

        public bool IsLoading { get; protected set; } = false;

        public event EventHandler OnFinally; 
        public event EventHandler OnSuccess;
        public event EventHandler OnError;

        /// <summary>
        /// Returns true while a download runs or has just been started, false when nothing is
        /// fetched. A download starts only for a non-blank Asset that is not in the data files (or
        /// SearchInData is false), and only when CheckAssetForModification is true or the cache
        /// lacks the file. Example: SearchInData true, asset absent from data,
        /// CheckAssetForModification false, cached copy present: no download, OnFinally fires at
        /// once and the method returns false.
        /// </summary>
        public bool LoadAssetIfNeeded(World world)
        {
            // A call during a running download starts nothing new; handlers attached now are
            // raised by that download when it ends.
            if (IsLoading)
                return true;

            if (!string.IsNullOrWhiteSpace(Asset) 
                && (!SearchInData || !GlfStream.Exists(Asset))
                && (CheckAssetForModification || !CacheStream.Exists(Path.Combine(world.GetGlobalComponent<AssetsComponent>()?.Subdirectory ?? string.Empty, Asset))))
            {
                IsLoading = true;
                // The lambda is invoked at once with the world and its token, and the resulting
                // Task goes to FireAndForgetTask, so the caller never waits for it.
                MoreAsync.FireAndForgetTask(new Func<World, CancellationToken, Task>(async (World _world, CancellationToken ct) =>
                {
                    try
                    {
                        if (_world != null)
                        {
                            var assetData = await world.GetGlobalComponent<AssetsComponent>().GetAsset(Asset, _world.Authentication.Session, ct);
                            // A cancel after the download skips OnSuccess; the
                            // OperationCanceledException catch swallows it and only OnFinally
                            // runs.
                            ct.ThrowIfCancellationRequested();

                            OnSuccess?.Invoke(this, new EventArgs());
                        }
                    }
                    catch (OnlinePlatform.OnlineRequestFailedException)
                    {
                        // Only OnlineRequestFailedException raises OnError; other exceptions still
                        // pass through the finally block.
                        OnError?.Invoke(this, new EventArgs());
                    }
                    catch (OperationCanceledException) { }
                    finally
                    {
                        // Runs on success, error and cancellation alike, with IsLoading still
                        // true, before handlers are cleared and loading ends.
                        OnFinally?.Invoke(this, new EventArgs());
                        ResetEventHandlers();
                        IsLoading = false;
                    }

                })(world, world.CancellationToken));

                return true;
            }

            // With nothing to fetch, OnFinally still fires, synchronously, so callers can treat it
            // as the single completion signal.
            OnFinally?.Invoke(this, new EventArgs());
            ResetEventHandlers(); // Reset the event handlers to avoid recursion loop
            return false;
        }

        void ResetEventHandlers()
        {
            OnSuccess = null;
            OnError = null;
            OnFinally = null;
        }

        /// <summary>
        /// Lookup order: the cached copy, then the data files, then defaultAssetPath. Example:
        /// Asset "a.png", Subdirectory "s", file cached, gives cache path/s/a.png. A data hit
        /// returns Asset itself, not the absolute path that was checked, and a blank Asset yields
        /// defaultAssetPath.
        /// </summary>
        public string GetAssetPath(string defaultAssetPath = null)
        {
            var assetPath = GameApplication.GetAbsolutePath(Asset);
            var subfolder = GameApplication.Instance.World?.GetGlobalComponent<AssetsComponent>()?.Subdirectory ?? string.Empty;
            var assetGiven = !string.IsNullOrWhiteSpace(Asset);

            if (assetGiven && CacheStream.Exists(Path.Combine(subfolder, Asset)))
                assetPath = Path.Combine(Path.Combine(GlfStream.CachePath, subfolder), Asset);
            else if (assetGiven && SearchInData && GlfStream.Exists(assetPath))
                assetPath = Asset;
            else
                assetPath = defaultAssetPath;

            return assetPath;
        }

        /// <summary>
        /// A null asset converts to a null string.
        /// </summary>
        public static implicit operator string (DownloadableAsset value) => value?.Asset;
        /// <summary>
        /// A string converts to an asset with data search and modification checks both on.
        /// </summary>
        public static implicit operator DownloadableAsset (string value) => new DownloadableAsset(value);
    }

	[Component("Online Platform/Business/Assets", false)]
	public class AssetsComponent : Component
	{ 
        /// <summary>
        /// Relative folder inside the cache for every cache read and write; forced empty on the
        /// server.
        /// </summary>
        public string Subdirectory { get; set; } = string.Empty;

        [SyncReliable(false, 0, SyncAttribute.DirtyAttributeMode.StreamCompare)]
        public bool hack;

        protected override void OnCreate()
        {
            base.OnCreate();
            // Client side, the cache folder is created up front so later cache writes have a
            // directory.
            if (World.IsServer != true)
            {
                if (!string.IsNullOrEmpty(Subdirectory))
                    Directory.CreateDirectory(System.IO.Path.Combine(GlfStream.CachePath, Subdirectory));
                else if (!Directory.Exists(GlfStream.CachePath))
                    Directory.CreateDirectory(GlfStream.CachePath);
            }
            else
            {
                Subdirectory = string.Empty;
            }
        }

        /// <summary>
        /// Writes the downloaded bytes to the cache only when the service returned data and the
        /// stream opened writable. The bytes are returned even if the write was skipped, and null
        /// passes through unchanged.
        /// </summary>
        async Task<byte[]> RetrieveRemoteAsset(string assetName, OnlinePlatform.Session session, CancellationToken ct)
        {
            var currentAsset = await session.GetService<OnlinePlatform.AssetsService>().GetAsset(assetName, ct: ct);
            ct.ThrowIfCancellationRequested();

            if (currentAsset != null)
            {
                using (var destCacheStream = CacheStream.OpenWrite(System.IO.Path.Combine(Subdirectory, assetName)))
                {
                    if (destCacheStream.IsOpen && destCacheStream.CanWrite)
                        destCacheStream.Write(currentAsset, 0, currentAsset.Length);
                }
            }
            return currentAsset;
        }

        /// <summary>
        /// Throws on the server. A missing cache file means a plain download. Otherwise the cached
        /// file's hash is compared with the "hash" field of the remote metadata: a match returns
        /// the cached bytes, a mismatch downloads again and overwrites the cache.
        /// </summary>
        public async Task<byte[]> GetAsset(string assetName, OnlinePlatform.Session session, CancellationToken ct)
        {
            if (SceneExtentions.IsServer(World))
                throw new InvalidOperationException("Cannot download asset server side");

            if (!CacheStream.Exists(System.IO.Path.Combine(Subdirectory, assetName)))
            {
                var assetData = await RetrieveRemoteAsset(assetName, session, ct);
                return assetData;
            }

            using (var stream = CacheStream.OpenRead(System.IO.Path.Combine(Subdirectory, assetName)))
            using (var sha256 = new SHA256Managed())
            {
                byte[] hash = sha256.ComputeHash(stream);
                // BitConverter yields dash-separated upper-case hex; stripping dashes and lowering
                // gives e.g. bytes 0xAB,0x01 → "ab01". The comparison is case-sensitive.
                var hashLocalStr = BitConverter.ToString(hash).Replace("-", "").ToLower();

                var hashRemoteJson = await session.GetService<OnlinePlatform.AssetsService>().GetAssetMetadata(assetName, "hash", ct);
                ct.ThrowIfCancellationRequested();
                if(Json.LoadObject(hashRemoteJson)["hash"].ToString() == hashLocalStr)
                    return CacheStream.ReadAllBytes(System.IO.Path.Combine(Subdirectory, assetName));
            }

            var assetData_2 = await RetrieveRemoteAsset(assetName, session, ct);
            return assetData_2;
        }


        /// <summary>
        /// Data is set only when redemption succeeded.
        /// </summary>
        public class CouponResult
        {
            public CouponError Error { get; set; }
            public byte[] Data { get; set; }
        }

        public enum CouponError
        {
            NoError,
            AlreadyClaimed,
            NotFound,
            Unknown,
            Canceled
        }

        /// <summary>
        /// Codes redeemed successfully through this component instance, shared by every caller of
        /// it; a repeat code fails with AlreadyClaimed without contacting the service.
        /// </summary>
        [Ixtarex.Templates.TemplateIgnore(false)]
        List<string> claimedCoupons = new List<string>();

        /// <summary>
        /// When ShouldInvoke is set, the arguments are sent through the remote request and its
        /// result is cast. Otherwise the call runs locally with the session of source, which must
        /// then be given.
        /// </summary>
        [Remote(RemoteAttribute.Permission.Client, RemoteAttribute.Permission.Server, true)]
        public async Task<CouponResult> RedeemCouponRemote(string couponCode, CancellationToken ct, RemoteSource source = null)
        {
            var rrc = this.RemoteRequest();

            if (rrc.ShouldInvoke)
                return (CouponResult)(await rrc.InvokeAsync(couponCode, ct));
            else
                return (await RedeemCoupon(source.Session, couponCode, ct));
        }

        public async Task<CouponResult> RedeemCoupon(OnlinePlatform.Session session, string couponCode, CancellationToken ct)
        {
            byte[] result = null;
            var error = CouponError.NoError;

            // Single-pass loop so that break jumps straight to building the result.
            do
            {
                if (claimedCoupons.Contains(couponCode))
                {
                    error = CouponError.AlreadyClaimed;
                    break;
                }

                try
                {
                    result = await session.GetService<OnlinePlatform.AssetsService>().RedeemCoupon(couponCode, ct);
                    ct.ThrowIfCancellationRequested();
                    // Recorded only after the service succeeded and no cancel was requested.
                    claimedCoupons.Add(couponCode);
                }
                catch (OnlinePlatform.OnlineRequestFailedException e)
                {
                    // A 404 response maps to NotFound; any other status, or no response, maps to
                    // Unknown.
                    if (e.Response?.StatusCode == System.Net.HttpStatusCode.NotFound)
                        error = CouponError.NotFound;
                    else
                        error = CouponError.Unknown;
                }
                catch (TaskCanceledException)
                {
                    // Data stays null on this path.
                    error = CouponError.Canceled;
                }
            } while (false);
            
            return new CouponResult() {
                Error = error,
                Data = result
            };
        }
    }
}
