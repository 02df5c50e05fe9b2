/*
 * Reads and updates the social profile of the component's session. Each call is forwarded remotely
 * when the remote request says so, and otherwise goes to the session's SocialProfileService.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.OnlinePlatform;
using Newtonsoft.Json;
using static Ixtarex.OnlinePlatform.SocialApi;

namespace Ixtarex.Engine
{
    public class SocialProfileComponent : SocialBaseComponent
    {
        public delegate void SocialProfileUpdatedHandler(SocialProfileComponent sender, SocialProfile socialProfile);

        [Remote(RemoteAttribute.Permission.Any,RemoteAttribute.Permission.Server, true)]
        public async Task<SocialProfile> GetSocialProfile(CancellationToken ct)
        {
            var request = this.RemoteRequest();
            // When the call is forwarded, the remote result is cast to SocialProfile, which throws
            // if another type comes back.
            if (request.ShouldInvoke)
                return (SocialProfile)await request.InvokeAsync(ct);

            return await ((Session?.GetService<SocialProfileService>())?.GetSocialProfile(ct, FedId));
        }

        [Remote(RemoteAttribute.Permission.Any,RemoteAttribute.Permission.Server, true)]
        public async Task UpdateSocialProfile(CancellationToken ct, string name = null, string language = null, string country = null)
        {
            if (this.RemoteCall().CheckAndInvoke(ct, name, language, country))
                return;

           if (Session == null)
                return;

           await ((Session?.GetService<SocialProfileService>())?.UpdateSocialProfile(ct, name, language, country));
            // Checked after the update so that a cancelled call raises no SocialProfileUpdated
            // event. The event reports only the credential and the new name, never the language or
            // country.
            ct.ThrowIfCancellationRequested();

            SocialProfileUpdated?.Invoke(this, new SocialProfile
            {
                Credential = Session.Credential,
                Name = name
            });
        }
        
        public event SocialProfileUpdatedHandler SocialProfileUpdated;
    }
}
