using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtarex.Util;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Ixtarex.OnlinePlatform
{
    //version:1
    //file_checksum:20d4973d
    /// <summary>
    /// Used to manage profiles from the Storage service.
    /// </summary>
    public class Profile
    {
        /// <summary>
        /// Retrieves the Game profile section name. Required on most games or applications.
        /// </summary>
        public const string GameSectionName = "game";

        /// <summary>
        /// Retrieves the Cheats profile section name. Required on most games or applications.
        /// </summary>
        public const string CheatsSectionName = "_cheatProfile";

        /// <summary>
        /// Associated session.
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// Associated crdential.
        /// </summary>
        public Credential Credential { get; private set; }

        /// <summary>
        /// Called when you want to get the default game profile. Useful when providing a specific profile structure
        /// shared by the Client and Server.
        /// </summary>
        public System.Func<string> GetDefaultGameProfileFunction { get; set; }

        /// <summary>
        /// Sections are cached by name, one instance per name, whatever type parameter is used
        /// later.
        /// </summary>
        Dictionary<string, ProfileSection> sections = new Dictionary<string, ProfileSection>();
        
        internal Profile(Session session, Credential credential)
        {
            Session = session;
            Credential = credential;
        }
        

        /// <summary>
        /// Retrieve the Standard profile and load it.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task<StandardProfile> GetStandardProfile(CancellationToken ct)
        {
            // Loading happens only on the first call, or while the section is not yet loaded.
            // Later calls return the same cached object.
            return await GetProfileSection<StandardProfile>("standard", ct);
        }

        /// <summary>
        /// Retrieve the Game profile and load it with a given type.
        /// </summary>
        /// <typeparam name="T">Type of the profile to be returned. Must be of type <see cref="ProfileSection">ProfileSection></see> or a custom type inherited from it.</typeparam>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task<T> GetGameProfile<T>(CancellationToken ct) where T : ProfileSection
        {
            return await GetProfileSection<T>(GameSectionName, ct);
        }

        /// <summary>
        /// Returns the Cheater profile. Used when a game or application allows cheating.
        /// </summary>
        /// <typeparam name="T">Type of the profile to be returned. Must be of type <see cref="ProfileSection">ProfileSection></see> or a custom type inherited from it.</typeparam>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task<T> GetCheaterProfile<T>(CancellationToken ct) where T : ProfileSection
        {
            return await GetProfileSection<T>(CheatsSectionName, ct);
        }

        /// <summary>
        /// Returns a profile section based on its name. Should be used when you have profiles that are not standard or Game.
        /// </summary>
        /// <typeparam name="T">Type of the profile to be returned. Must be of type <see cref="ProfileSection">ProfileSection></see> or a custom type inherited from it.</typeparam>
        /// <param name="name">Name that refers to that profile section.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        public async Task<T> GetProfileSection<T>(string name, CancellationToken ct) where T : ProfileSection
        {
            T profile = GetProfileSection<T>(name);
            // The load state is checked before loading, so concurrent callers can each trigger a
            // Load.
            if (profile != null && !profile.IsLoaded)
            {
                await profile.Load(ct);
            }
            return profile;
        }

        /// <summary>
        /// Returns a profile section based on its name without it being loaded. 
        /// Should be used when you want to save a profile created with a custom structure that was parsed somewhere else,
        /// for instance if you receive it from another service, or if you defined it as a struct shared by your client and server.
        /// </summary>
        /// <typeparam name="T">Type of the profile to be returned. Must be of type <see cref="ProfileSection">ProfileSection></see> or a custom type inherited from it.</typeparam>
        /// <param name="name">Name that refers to that profile section.</param>
        public T GetProfileSection<T>(string name) where T : ProfileSection
        {
            ProfileSection profile = null;
            // A name that is cached with an incompatible type throws rather than replacing the
            // section. For example, a "standard" section requested as a game type fails.
            if(sections.TryGetValue(name, out profile) && !typeof(T).IsAssignableFrom(profile.GetType()))
            {
                throw new Exception("Incorrect profile type");
            }

            if(profile == null)
            {
                // The section type must have a constructor that takes this Profile.
                profile = SuperActivator.CreateInstance(typeof(T), new object[] { this }) as ProfileSection;
                // Add happens only when the name is absent, so it never throws here for
                // duplicates.
                sections.Add(name, profile);
            }

            return profile as T;
        }
    }
}
