namespace Ixtarex.OnlinePlatform
{
    //version:1
    //file_checksum:fe9fa577
    /// <summary>
    /// Provides the methods used to manage Leaderboards.
    /// </summary>
    public class LeaderboardService : Service
    {
        /// <summary>
        /// Retrieves a Leaderboard.
        /// </summary>
        /// <param name="name">Name of the leaderboard.</param>
        /// <param name="sort">Sorted order of the scores.</param>
        /// <returns>Leaderboard class used to transmit and get scores, as well as list players ordered by score.</returns>
        public Leaderboard GetLeaderboard(string name, Leaderboard.LeaderboardSort sort = Leaderboard.LeaderboardSort.Descending)
        {
            // A new Leaderboard is created on every call, with no caching, unlike profiles and
            // CRM.
            return new Leaderboard(Session, name, sort);
        }
    }
}
