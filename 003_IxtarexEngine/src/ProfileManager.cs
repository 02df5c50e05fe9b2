using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// The game's profile manager (the world's Profile): on a server, each connection's player gets
	/// a user object from UserObjectTemplate, which holds the game's profile, under "Profile" when
	/// the connection opens; loading that profile makes the player's other user objects (CRM,
	/// social, clans).
	/// </summary>
	public class ProfileManager : ProfileManagerComponentBase
	{
		private GameObject managerRoot;
		protected override GameObject ManagerRoot => managerRoot ?? (managerRoot = GameObject.GetChildByName("Profile") ?? GameObject.AddGameObject(null, "Profile"));

		public override void OnStart()
		{
			base.OnStart();
			if (this.World.IsServer())
			{
				this.World.Server.ConnectionOpened += Server_ConnectionOpened;
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			if (this.World.IsServer())
			{
				this.World.Server.ConnectionOpened -= Server_ConnectionOpened;
			}
		}

		private void Server_ConnectionOpened(object sender, Connection connection)
		{
			CreateUserObject(connection.Session);
		}
	}
}
