/*
 * Enumerates credential kinds; none is zero and the rest count up, so inserting a member renumbers
 * later ones.
 */
namespace Ixtarex.OnlinePlatform
{
	public enum CredentialType
	{
		none = 0,
		anonymous,
		fed_id,
		game,
		dev,
		me,
		facebook,
		gamecenter,
		googleplaygames,
		gllive,
		gamecircle,
		ghost,
		xboxlive,
		msnlive,
		group,
		android,
		gameapi
	}
}
