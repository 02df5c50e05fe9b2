/*
 * Converts between the Sns enum and CredentialType in both directions for four matching pairs:
 * Facebook, GameCenter, GooglePlayGames and Msn/msnlive. Any other value throws
 * InvalidCastException, so callers must handle platforms that have no counterpart.
 */
using System;
using Ixtarex.OnlinePlatform;

namespace Ixtarex.Engine{
    /// <summary>
    /// Provides extension methods to simplify operations related to the integration of the CredentialType.
    /// </summary>
    public static class SocialEnumExt {
        
        public static CredentialType ToCredentialType(this Sns sns){
            switch (sns) {
            case Sns.Facebook:
                return CredentialType.facebook;
            case Sns.GameCenter:
                return CredentialType.gamecenter;
            case Sns.GooglePlayGames:
                return CredentialType.googleplaygames;
            case Sns.Msn:
                return CredentialType.msnlive;
            // Any Sns value outside the four mapped ones ends here.
            default:
                throw new InvalidCastException("Unavailable Sns to CredentialType conversion");
            }
        }

        public static Sns ToSnsType(this CredentialType credentialType)
        {
            switch (credentialType)
            {
                case CredentialType.facebook:
                    return Sns.Facebook;
                case CredentialType.gamecenter:
                    return Sns.GameCenter;
                case CredentialType.googleplaygames:
                    return Sns.GooglePlayGames;
                case CredentialType.msnlive:
                    return Sns.Msn;
                default:
                    // This direction throws the same message text as ToCredentialType, even though
                    // the conversion runs the other way.
                    throw new InvalidCastException("Unavailable Sns to CredentialType conversion");
            }
        }
    }
}
