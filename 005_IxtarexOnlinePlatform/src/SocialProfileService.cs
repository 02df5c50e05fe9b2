/*
 * Reads and updates a user's social profile through the session, and takes a user out of every
 * group it belongs to. GetSocialProfile turns every failure into a null result, and the two update
 * methods log request failures and swallow them, so their tasks complete normally. LeaveAllGroups
 * builds on GetSocialProfile: it leaves each listed group through ClanService, then clears Clan on
 * the standard profile from StorageService and saves it with a merge.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;

namespace Ixtarex.OnlinePlatform
{
    //version:1
    //file_checksum:535d077d
    public class SocialProfileService : Service
    {
        public async Task<SocialProfile> GetSocialProfile(CancellationToken ct, Credential credential)
        {
            Log.Debug($"SocialProfileService.GetSocialProfile(credential:{credential})", nameof(SocialProfileService));
            using (FedRequestMessage request = SocialProfileApi.GetSocialProfile(Session, credential))
            {
                JObject jO = null;
                try
                {
                    var response = await Session.JsonRequest(request, ct);
                    jO = response.Token as JObject;
                    // A response token that is not a JSON object, such as an array or null, gives
                    // null here rather than an exception.
                    return jO?.ToObject<SocialProfile>();
                }
                catch (Exception ex)
                {
                    Log.Error($"SocialProfileService.GetSocialProfile(credential:{credential})", nameof(SocialProfileService), null, ex);
                    // Any exception, cancellation included, also ends as null, so a caller cannot
                    // tell a failed request from a profile that was not found.
                    return null;
                }
            }
        }

        public async Task UpdateSocialProfile(CancellationToken ct, string name = null, string language = null, string country = null)
        {
            Log.Debug($"SocialProfileService.UpdateSocialProfile(name:{name}, language:{language}, country:{country})", nameof(SocialProfileService));
            using (FedRequestMessage request = SocialProfileApi.UpdateSocialProfile(Session, name, language, country))
            {
                try
                {
                    // Only the request's success matters here, so the plain federation send is
                    // used and the response body is never read.
                    await Session.Federation.SendRequest(request, ct);
                }
                catch (Exception ex)
                {
                    Log.Error($"SocialProfileService.UpdateSocialProfile(name:{name}, language:{language}, country:{country})", nameof(SocialProfileService), null, ex);
                }
            }
        }

        public async Task UpdateStatusLine(CancellationToken ct, string statusLine = null)
        {
            Log.Debug($"SocialProfileService.UpdateStatusLine(statusLine:{statusLine})", nameof(SocialProfileService));
            using (FedRequestMessage request = SocialProfileApi.UpdateStatusLine(Session, statusLine))
            {
                try
                {
                    await Session.Federation.SendRequest(request, ct);
                }
                catch (Exception ex)
                {
                    Log.Error($"SocialProfileService.UpdateStatusLine(statusLine:{statusLine})", nameof(SocialProfileService), null, ex);
                }
            }

        }
        public async Task LeaveAllGroups(CancellationToken ct, Credential credential)
        {
            
            var socialProfile = await GetSocialProfile(ct, credential);
            // A null profile, whether from a failed request or a non-object response, names no
            // clan to leave, so it throws like a failed LeaveClan and the Clan field is kept.
            if (socialProfile != null)
            {
                // Groups are left one at a time, in list order. If one LeaveClan throws, the
                // remaining groups are not left and the exception skips the Clan reset below.
                foreach (var groupId in socialProfile.Groups)
                    await Session.GetService<ClanService>().LeaveClan(groupId, ct);
            }
            else
            {
                throw new OnlineRequestFailedException($"The social profile of {credential} could not be read, so its clans were not left");
            }
            // GetStandardProfile loads the section first if it is not loaded yet, so this can cost
            // one extra request.
            var standardProfile = await Session.GetService<StorageService>().GetProfile().GetStandardProfile(ct);
            if (standardProfile != null)
            {
                standardProfile.Clan = null;
                await standardProfile.Save(StorageApi.Operation.Merge, ct);
            }
        }
    }
}
