/*
 * A string-keyed table of NotificationTableEntry rows, built with null.
 */
namespace Ixtarex.Engine
{
	public class NotificationsTable : TableLoader.GenericTable<string, NotificationTableEntry>
	{
		public NotificationsTable() : base(null)
		{
		}
	}
}
