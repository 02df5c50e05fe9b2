using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// The game's tracking: the server's packages of events and the client's CRM, sign-in, ban and
	/// social tracking are the base's. The base names no event id for the game's own events below
	/// (connection to the online services, bans, inventory status, social network connection,
	/// friend list) nor purchase parameters for the tracker to ask, so they are left out.
	/// </summary>
	public class GameTracking : TrackingComponent
	{
		protected override void InitIAPGameParameter() { }
		protected override void TrackConnectToFedServices(BaseInteractionResult result) { }
		protected override void TrackBanEvent(BaseBanAction action) { }
		protected override void TrackInventoryStatus(BaseInventoryTrigger trigger) { }
		protected override void TrackConnectToSocialNetwork(BaseConnectionState state, BaseSocialNetwork network, string userid) { }
		protected override void TrackFriendListChange(string credential, BaseCredentialType credential_type, int friend_amount) { }
	}
}
