/*
 * Defines one string-keyed row of the notifications table; NotificationAuthorityComponent reads
 * its Id, Enabled, Regex and LocalizationId.
 */
namespace Ixtarex.Engine
{
	public class NotificationTableEntry : TableLoader.GenericElement<string>
	{
		public string Id {get; private set; }

		public bool Enabled {get; private set; }

		public string Redirect {get; private set; }

		public string Regex { get; private set; }

		public long ExpirationDelay {get; private set; }

		public string Parameter {get; private set; }

		public string LocalizationId {get; private set; }
	}
}
