using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    //version:2
    //file_checksum:e50e18e8
    /// <summary>
    /// Provides methods to access current user's Storage.
    /// </summary>
    public class StorageService : Service
    {
        /// <summary>
        /// Profiles are cached per credential, so a later SetProfileField can patch the loaded
        /// copy. This cache has no eviction and no locking.
        /// </summary>
        Dictionary<Credential, Profile> profiles = new Dictionary<Credential, Profile>();

        /// <summary>
        /// Retrieve a Profile.
        /// </summary>
        /// <returns></returns>
        public Profile GetProfile()
        {
            return GetProfile(Credential.Me);
        }

        /// <summary>
        /// Retrieve a Profile.
        /// </summary>
        /// <param name="credential">Credential for whom to retrieve the Profile</param>
        /// <returns></returns>
        public Profile GetProfile(Credential credential)
        {
            if (!profiles.ContainsKey(credential))
            {
                profiles[credential] = new Profile(Session, credential);
            }

            return profiles[credential];
        }

        /// <summary>
        /// Gets a specific field in the Storage profile.
        /// </summary>
        /// <param name="selector">Path to the field, '.' is used to search in sub-levels.</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>The value of the requested field as a string. If it does not exist, returns a 404 status.</returns>
        public async Task<string> GetProfileField(string selector, CancellationToken ct)
        {
            // Reads use the "storage_ro" scope, while the SetProfileField overloads below default
            // to "storage".
            return await GetProfileField(selector, "storage_ro", Credential.Me, ct);
        }

        /// <summary>
        /// Gets a specific field in the Storage profile for a given credential.
        /// </summary>
        /// <param name="selector">Path to the field, '.' is used to search in sub-levels.</param>
        /// <param name="scope">Path to the scope.</param>
        /// <param name="credential">Credential for whom to get the field</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>The value of the requested field as a string. If it does not exist, returns a 404 status.</returns>
        public async Task<string> GetProfileField(string selector, string scope, Credential credential, CancellationToken ct)
        {
            using (FedRequestMessage request = StorageApi.GetProfileFieldRequest(Session, credential, scope, selector))
            {
                var resp = await Federation.SendRequest(request, ct);
                // The body is returned as text whatever the status code, so an error response
                // comes back as a string instead of an exception.
                return await resp.Content.ReadAsStringAsync();
            }
        }
        /// <summary>
        /// Sets a specific field in the Storage profile.
        /// </summary>
        /// <param name="selector">Name the value field.
        /// The 'storage' field contains fields which are owned or accessible by any application.
        /// </param>
        /// <param name="value">Value of the specific field. Null deletes the value.</param>
        /// <param name="ct">Cancellation token.</param>
        public async Task SetProfileField(string selector, string value, CancellationToken ct)
        {
            await SetProfileField(selector, value, "storage", Credential.Me, ct);
        }

        /// <summary>
        /// Sets a specific field in the Storage profile for a given credential.
        /// </summary>
        /// <param name="selector">Name the value field. 
        /// The 'storage' field contains fields which are owned or accessible by any application.</param>
        /// <param name="value">Value of the specific field. Null deletes the value.</param>
        /// <param name="scope">Path to the scope.</param>
        /// <param name="credential">Credential for whom to set the field</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task SetProfileField(string selector, string value, string scope, Credential credential, CancellationToken ct)
        {
            await SetProfileField(selector, value, scope, credential, null, ct);
        }

        /// <summary>
        /// Sets a specific field in the Storage profile for a given credential.
        /// </summary>
        /// <param name="selector">Name the value field. 
        /// The 'storage' field contains fields which are owned or accessible by any application.</param>
        /// <param name="value">Value of the specific field. Null deletes the value.</param>
        /// <param name="scope">Path to the scope.</param>
        /// <param name="credential">Credential for whom to set the field</param>
        /// <param name="visibility">Make the field visible to the target app id. (Public=0 | Private=1)</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns></returns>
        public async Task SetProfileField(string selector, string value, string scope, Credential credential, StorageApi.Visibility? visibility, CancellationToken ct)
        {
            await SetProfileField(selector, value, scope, credential, visibility, StorageApi.Operation.Set, ct);
        }

        /// <summary>
        /// Sets a specific field in the Storage profile for a given credential.
        /// </summary>
        /// <param name="selector">Name the value field. 
        /// The 'storage' field contains fields which are owned or accessible by any application.</param>
        /// <param name="value">Value of the specific field. Null deletes the value.</param>
        /// <param name="scope">Path to the scope.</param>
        /// <param name="credential">Credential for whom to set the field</param>
        /// <param name="visibility">Make the field visible to the target app id. (Public=0 | Private=1)</param>
        /// <param name="operation">Operation to execute on the field.</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns></returns>
        public async Task SetProfileField(string selector, string value, string scope, Credential credential, StorageApi.Visibility? visibility, StorageApi.Operation operation, CancellationToken ct)
        {
            using (FedRequestMessage request = StorageApi.SetProfileRequest(Session, credential, scope, value, selector, visibility, operation, null))
            {
                // The server is updated first. The local copy is patched only if the send did not
                // throw, which keeps the cache from running ahead of the server.
                await Federation.SendRequest(request, ct);

                // Only a profile that is already cached and loaded is patched. Nothing is loaded
                // or created just to apply this change.
                if (profiles.ContainsKey(credential))
                {
                    // The local patch always targets the "standard" section, whatever scope was
                    // written.
                    var profile = profiles[credential].GetProfileSection<StandardProfile>("standard");
                    if (profile != null && profile.IsLoaded)
                    {
                        var jtoken = profile.JsonProfile.SelectToken(selector);
                        if (jtoken != null)
                        {
                            if (value != null)
                            {
                                // The value must be valid JSON text, so a bare word needs quotes
                                // (for example "\"abc\"", not "abc"). Otherwise Parse throws after
                                // the server has already accepted the write.
                                jtoken.Replace(JToken.Parse(value));
                            }
                            else
                            {
                                // A null value marks a deletion. Locally the field is kept with a
                                // JSON null value rather than removed.
                                jtoken.Replace(JValue.CreateNull());
                            }
                        }
                        else if (!selector.Contains("."))
                        {
                            // A missing top-level field is added. A missing nested path, such as
                            // "a.b", is left out of the local copy until the next load.
                            profile.JsonProfile[selector] = value != null ? JToken.Parse(value) : JValue.CreateNull();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a value resource.
        /// </summary>
        /// <param name="selector">Name of the value resource to delete.
        /// The 'game' field contains fields for the current application only.
        /// </param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task DeleteProfileField(string selector, CancellationToken ct)
        {
            // This writes to the "storage" scope, even though the summary describes the 'game'
            // field.
            await SetProfileField(selector, null, ct);
        }

        /// <summary>
        /// Deletes a value resource for the given scope.
        /// </summary>
        /// <param name="selector">Name of the value resource to delete.</param>
        /// <param name="scope">Path to the scope.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task DeleteProfileField(string selector, string scope, CancellationToken ct)
        {
            await DeleteProfileField(selector, scope, Credential.Me, ct);
        }

        /// <summary>
        /// Deletes a value resource for the given scope and credential.
        /// </summary>
        /// <param name="selector">Name of the value resource to delete.</param>
        /// <param name="scope">Path to the scope.</param>
        /// <param name="credential">Credential.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task DeleteProfileField(string selector, string scope, Credential credential, CancellationToken ct)
        {
            await SetProfileField(selector, null, scope, credential, ct);
        }

        /// <summary>
        /// Deletes the profile.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task DeleteProfile(CancellationToken ct)
        {
            await DeleteProfile("storage", ct);
        }

        /// <summary>
        /// Deletes the profile for the given scope.
        /// </summary>
        /// <param name="scope">Scope.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task DeleteProfile(string scope, CancellationToken ct)
        {
            await DeleteProfile(scope, Credential.Me, ct);
        }

        /// <summary>
        /// Deletes the profile for the given scope and credential.
        /// </summary>
        /// <param name="scope">Scope.</param>
        /// <param name="credential">Credential</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task DeleteProfile(string scope, Credential credential, CancellationToken ct)
        {
            using (FedRequestMessage request = StorageApi.PostDeleteProfileRequest(Session, credential, scope))
            {
                await Federation.SendRequest(request, ct);
            }
        }


        /// <summary>
        /// Get a data resource from a scope.
        /// </summary>
        /// <param name="key">Name of the resource.</param>
        /// <param name="scope">Path to the scope.</param>
        /// <param name="credential">Credential.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task<byte[]> GetData(string key, string scope, Credential credential, CancellationToken ct)
        {
            using (FedRequestMessage request = StorageApi.GetDataRequest(Session, credential, scope, key))
            {
                var resp = await Federation.SendRequest(request, ct);

                // The body bytes are returned whatever the status code.
                return await resp.Content.ReadAsByteArrayAsync();
            }
        }
    }
}
