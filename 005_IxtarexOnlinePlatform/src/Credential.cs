using System;
using Newtonsoft.Json;
using System.ComponentModel;
using Ixtarex.Util;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// The social-network credential types.
    /// </summary>
    public static class CredentialTypeEx
    {
        public static bool IsSns(this CredentialType type)
        {
            return type == CredentialType.facebook
                || type == CredentialType.gamecenter
                || type == CredentialType.googleplaygames
                || type == CredentialType.msnlive;
        }
    }

    public class CredentialConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (typeof(Credential) == objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            Credential result = new Credential();
            try
            {
                JToken token = JToken.Load(reader);

                string jsonCrendential = null;

                // Accepts either an object carrying "FormattedCredential" or a bare string.
                if (token != null && token.Type == JTokenType.Object && token["FormattedCredential"] != null)
                {
                    jsonCrendential = (string)token["FormattedCredential"];
                }
                else
                {
                    jsonCrendential = (string)token;
                }
                // Any parse failure is logged and yields a default Credential, which has a null
                // FormattedCredential, instead of throwing.
                result = new Credential(jsonCrendential);
            }
            catch (Exception e)
            {
                Logs.Log.Error(e.Message);
            }
            return result;
        }


        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the formatted string only, so the value can be read back by ReadJson.
            string jsonCrendential = (string)(Credential)value;
            writer.WriteValue(jsonCrendential);
        }
    }

    /// <summary>
    /// Represents a credential used for authentication.
    /// </summary>
    public struct Credential
    {
        /// <summary>
        /// Special credential used for HTTP request to identify one's own account.
        /// </summary>
        public static readonly Credential Me = new Credential(true);

        /// <summary>
        /// Build a special credential for my own account.
        /// </summary>
        /// <param name="isMe">true to represent my own account, false for "none". False is equivalent to the default constructor.</param>
        private Credential(bool isMe)
        {
            this.Username = null;
            this.CredentialType = (isMe ? CredentialType.me : CredentialType.none);
            this.FormattedCredential = null;
            // Initialized as null first because a struct constructor must assign every field
            // before it can call an instance method.
            this.FormattedCredential = BuildCredentialString();
        }

        /// <summary>
        /// Convenience constructor to parse a string slot.
        /// </summary>
        /// <param name="credential">Can either a "me" token, or the string representation of a credential.</param>
        public Credential(string credential = null)
        {
            this.FormattedCredential = credential;
            // A null or empty input is stored as the string "none:" once BuildCredentialString
            // runs at the end.
            if (string.IsNullOrEmpty(credential))
            {
                this.Username = null;
                this.CredentialType = CredentialType.none;
            }
            else if (credential == "me")
            {
                this.Username = null;
                this.CredentialType = CredentialType.me;
            }
            else
            {
                string[] credentialItems = credential.Split(':');
                // Gamecenter usernames contain one colon themselves: "gamecenter:a:b" gives the
                // username "a:b". Every other type needs exactly two parts.
                bool gameCenterFound = (credentialItems[0] == "gamecenter");

                if ((gameCenterFound && credentialItems.Length != 3) ||
                    (!gameCenterFound && credentialItems.Length != 2))
                    throw new ArgumentException(String.Format("credential should be in the format credentialType:username. received : [{0}]", credential));

                this.Username = credentialItems[1];
                if (gameCenterFound)
                    this.Username += String.Format(":{0}", credentialItems[2]);

                try
                {
                    // Case-insensitive, so "Facebook:x" is parsed as facebook and normalized to
                    // "facebook:x" below.
                    this.CredentialType = (CredentialType)Enum.Parse(typeof(CredentialType), credentialItems[0], true);
                }
                catch (ArgumentException)
                {
                    Logs.Log.Error(String.Format("Failed to parse credential type [{0}]", credentialItems[0]));
                    // An unknown type is logged and becomes none, keeping the username, so the
                    // result formats as "none:username".
                    CredentialType = CredentialType.none;
                }
            }
            // The stored string is always rebuilt from the parsed fields, never kept exactly as it
            // was passed in.
            FormattedCredential = BuildCredentialString();
        }

        /// <summary>
        /// Construct a credential for the account type <paramref name="credentialType"/> and id <paramref name="username"/>.
        /// </summary>
        /// <param name="credentialType">The type of the crendential.</param>
        /// <param name="username">The id of the crendential.</param>
        public Credential(CredentialType credentialType, string username)
        {
            FormattedCredential = null;

            if (string.IsNullOrEmpty(username))
            {
                Ixtarex.Logs.Log.Error("Empty username in Credential", null, MoreEnvironment.StackTrace);
                throw new ArgumentNullException(nameof(username));
            }

            // A value of 0 is treated as the none type. Both none and me are rejected because they
            // cannot carry a username.
            if (credentialType == 0 || credentialType == CredentialType.me)
                throw new ArgumentNullException(nameof(credentialType));

            Username = username;
            this.CredentialType = credentialType;
            FormattedCredential = BuildCredentialString();
        }

        /// <summary>
        /// True is the credential has a nonzero credential type and is not empty.
        /// True for "me".
        /// </summary>
        public bool IsValid
        {
            // A default struct has a none type and a null Username, so it is not valid.
            get { return IsMe || (!string.IsNullOrEmpty(Username) && CredentialType != 0); }
        }

        /// <summary>
        /// True if the credential is the special "me" type credential.
        /// </summary>
        public bool IsMe
        {
            get { return this.CredentialType == CredentialType.me; }
        }

        /// <summary>
        /// True is the credential is one for a Social Network Source. (Those are at the moment :
        /// Facebook, GameCenter, Google Play games and MSN Live).
        /// </summary>
        public bool IsSns
        {
            get { return CredentialType.IsSns(); }
        }

        /// <summary>
        /// True if the credential represents a game server.
        /// </summary>
        public bool IsGameServer
        {
            get { return CredentialType == CredentialType.game; }
        }

        /// <summary>
        /// Converts the credential to a URL-encoded string.
        /// </summary>
        /// <returns>Example : given a credential "Type:Username", generates &quot;Type%3AUsername&quot;.</returns>
        public string ToUrlEncodedString()
        {
            // Can't use Uri.EscapeDataString because its length is limited to 65519 characters.
            return MoreUri.EscapeLongDataString(ToString());
        }

        /// <summary>
        /// Converts a credential to an implicit string.
        /// If null or empty, returns "none:".
        /// If me, returns "me".
        /// Else, returns "type:username".
        /// </summary>
        public static implicit operator string(Credential credential)
        {
            // A default-constructed Credential has a null FormattedCredential, so this can return
            // null even though the summary says "none:".
            return credential.FormattedCredential;
        }

        /// <summary>
        /// Builds a string representation of a credential.
        /// </summary>
        private string BuildCredentialString()
        {
            if(!IsMe)
                return String.Format("{0}:{1}", this.CredentialType.ToString(), Username);
            else
                return "me";
        }
        /// <summary>
        /// Parses a string to build a credential.
        /// If null or empty, the credential type is none.
        /// If "me", toggles credential to Credential.Me.
        /// Else, parses the string as a credential in the format "type:username".
        /// </summary>
        public static implicit operator Credential(string credential)
        {
            return new Credential(credential);
        }

        public static implicit operator JToken(Credential credential)
        {
            return (string)credential;
        }

        public override string ToString()
        {
            // Goes through the implicit string conversion.
            return this;
        }

        [Browsable(true)]
        public string FormattedCredential { get; }
        [Browsable(false)]
        public string Username { get; }
        [Browsable(false)]
        public CredentialType CredentialType { get; }
    }
}
