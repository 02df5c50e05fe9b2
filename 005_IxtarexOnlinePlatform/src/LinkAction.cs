/*
 * Enumerates link actions with lowercase names; error is zero, so unset values read as error.
 */
namespace Ixtarex.OnlinePlatform
{
	public enum LinkAction
	{
		error,
		relink,
		relink_all
	}
}
