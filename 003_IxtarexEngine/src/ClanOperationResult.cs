namespace Ixtarex.Engine
{
    /// <summary>
    /// Outcome of a clan operation, answered by ClanComponent to its remote callers.
    /// </summary>
    public enum ClanOperationResult
    {
        Success,
        Failed,
        FailedBadParams,
        BlankName,
        NameTooShort,
        InvalidCategory,
        SessionIsNull,
        ServiceOrComponentIsNull,
        ProfanityCheckFailed,
        ClanWithSameNameExists,
        TooManyReload,
        NotConnected,
        KickedFromTheClan,
        MaximumNumberOfClansAttained,
        MaximumNumberOfMembersAttained
    }
}
