/*
 * Holds one string constant per scope, and each value is spelled exactly like its field name.
 * Because they are const, their values are copied into the code that uses them.
 */
namespace Ixtarex.OnlinePlatform
{
    /// <summary>
    /// Scope names asked for with a service's requests.
    /// </summary>
    public static class LogicalHandle
    {
        public const string leaderboard = "leaderboard";
        public const string leaderboard_admin = "leaderboard_admin";
        public const string lobby = "lobby";
        public const string message = "message";
        public const string message_secured = "message_secured";
        public const string social = "social";
        public const string social_connection_override = "social_connection_override";
    }
}
