using System;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine{
    /// <summary>
    /// Provides extension methods to simplify operations related to the integration of the CredentialType.
    /// </summary>
    public static class SocialEnumExt {
        
        /// <summary>
        /// Only the four kinds that have both an Sns and a CredentialType value convert; any other
        /// value throws InvalidCastException.
        /// </summary>
        public static CredentialType ToCredentialType(this Sns sns){
            switch (sns) {
            case Sns.Facebook:
                return CredentialType.Facebook;
            case Sns.GameCenter:
                return CredentialType.GameCenter;
            case Sns.GooglePlayGames:
                return CredentialType.GooglePlayGames;
            case Sns.Msn:
                return CredentialType.Msn;
            default:
                throw new InvalidCastException("Unavailable Sns to CredentialType conversion");
            }
        }

        /// <summary>
        /// Inverse of ToCredentialType over the same four kinds; other values throw.
        /// </summary>
        public static Sns ToSnsType(this CredentialType credentialType)
        {
            switch (credentialType)
            {
                case CredentialType.Facebook:
                    return Sns.Facebook;
                case CredentialType.GameCenter:
                    return Sns.GameCenter;
                case CredentialType.GooglePlayGames:
                    return Sns.GooglePlayGames;
                case CredentialType.Msn:
                    return Sns.Msn;
                default:
                    throw new InvalidCastException("Unavailable Sns to CredentialType conversion");
            }
        }
    }
}
