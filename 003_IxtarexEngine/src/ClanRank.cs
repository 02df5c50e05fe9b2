namespace Ixtarex.Engine
{
    /// <summary>
    /// Default ranks of a clan member, from the highest to the lowest; ClanComponent.ClanRankType
    /// hands this enum to the clan service, which sorts members by it.
    /// </summary>
    public enum ClanRank
    {
        Leader,
        ViceLeader,
        Elder,
        Member
    }
}
