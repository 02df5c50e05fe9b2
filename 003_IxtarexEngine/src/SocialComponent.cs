using System;
using System.Collections.Generic;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The player's sign-ins to social networks: what each network answered about the player, and
    /// the events that report each sign-in and each resolved account conflict.
    /// </summary>
    [Component("Online Platform/Social/Social")]
    public class SocialComponent : SocialBaseComponent
    {
        public enum ConflictResolution
        {
            Cancel,
            ChangeProfile
        }

        public class LoginEventData : EventArgs
        {
            public SnsResult Result { get; set; }
            public bool AutoLogin { get; set; }
            public Credential Credential { get; set; }
            public Sns Sns { get; set; }
        }

        public class UserInfo
        {
            public Credential Credential { get; set; }
            public List<Credential> Friends { get; set; } = new List<Credential>();
        }

        private readonly Dictionary<Sns, UserInfo> userInfos = new Dictionary<Sns, UserInfo>();

        public event EventHandler<LoginEventData> LoginEvent;

        public event EventHandler<ConflictResolution> ConflicResolved;

        /// <summary>
        /// Null until a sign-in to that network has connected.
        /// </summary>
        public UserInfo GetUserInfos(Sns sns)
        {
            UserInfo info;
            return userInfos.TryGetValue(sns, out info) ? info : null;
        }

        /// <summary>
        /// Reports a step of a sign-in; a connected one keeps what the network answered.
        /// </summary>
        public void OnLogin(LoginEventData login, UserInfo info = null)
        {
            if (login.Result == SnsResult.Connected && info != null)
            {
                userInfos[login.Sns] = info;
            }
            LoginEvent?.Invoke(this, login);
        }

        public void OnConflictResolved(ConflictResolution resolution)
        {
            ConflicResolved?.Invoke(this, resolution);
        }
    }
}
