using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// The game's player profile: the main profile (play time into the standard profile), keeping
	/// the player's CRM data for the CRM, store and ads components.
	/// </summary>
	public class GameProfile : MainProfileComponent, ICrmStandardDataProvider
	{
		public CrmStandardData CrmStandardData { get; } = new CrmStandardData();
	}
}
