namespace Ixtarex.Engine
{
    /// <summary>
    /// A social network the player can sign in to; SocialEnumExt pairs each with its credential
    /// type.
    /// </summary>
    public enum Sns
    {
        Facebook,
        GameCenter,
        GooglePlayGames,
        Msn
    }

    public enum SnsResult
    {
        Connecting,
        Failed,
        Connected
    }
}
