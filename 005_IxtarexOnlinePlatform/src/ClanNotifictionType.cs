/*
 * Enumerates clan notification kinds, numbered implicitly from JoinedClan as zero.
 */
namespace Ixtarex.OnlinePlatform
{
	public enum ClanNotifictionType{
		JoinedClan,
		LeftClan,
		LoggedIn,
		LoggedOut,
		KickedMember,
		ClanMemberChanged,
		ClanMemberPromoted,
		ClanMemberDemoted,
		ScoreUpdated
	}
}
