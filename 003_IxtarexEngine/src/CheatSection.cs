/*
 * Defines a profile section named "_cheatProfile" that starts as an empty JSON object and is
 * stored with protected visibility.
 */
using Ixtarex.OnlinePlatform;
using static Ixtarex.OnlinePlatform.StorageApi;

namespace Ixtarex.Engine
{
    public class CheatSection : ProfileSection
    {
        public const string PlayerReportsKey = "PlayerReports";

        public CheatSection(Profile profile) : base(profile, "_cheatProfile")
        {
            ProfileString = "{}";
        }

        /// <summary>
        /// Overrides the base section's visibility with the platform storage's Protected level.
        /// </summary>
        public override Visibility? Visibility => OnlinePlatform.StorageApi.Visibility.Protected;
    }
}
