using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// The game's timed event: a social event whose template names this type as its event_type
	/// ("Game.TimedEvent"); its title, schedule and leaderboard are the base's.
	/// </summary>
	public class TimedEvent : TimeLimitedEvent
	{
	}
}
