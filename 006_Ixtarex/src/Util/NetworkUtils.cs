/*
 * Returns true as a completed task without making any network request.
 */
using System.Net.Http;
using System.Threading.Tasks;

using Ixtarex.Logs;

namespace Ixtarex.Util
{
	public static class NetworkUtils
	{
		public static async Task<bool> CheckConnectivity()
		{
			return true;
		}
	}
}
