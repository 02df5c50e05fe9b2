/*
 * Gives a World the current server time. A server reads its own UTC clock, and a client reads the
 * time from its client link's connection. There is an async form that waits for the link and a
 * synchronous form that returns only what is already available.
 */
using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Ixtarex.Logs;

namespace Ixtarex.Engine
{
    public static class ServerTimeEx
    {
        public static async Task<DateTime> GetServerTime(this World world, CancellationToken ct)
        {
            if (world.IsServer())
            {
                return DateTime.UtcNow;
            }
            var clientLink = await world.Client.GetCurrentClientLinkAsync(ct);
            // Checks the token again after the await, in case it was cancelled while the link was
            // being fetched.
            ct.ThrowIfCancellationRequested();
            if (clientLink.Connection != null)
            {
                return clientLink.Connection.ServerTime;
            }
            else
            {
                // A link with no connection is reported as a cancellation, so callers handle it
                // like a cancelled token.
                throw new TaskCanceledException();
            }
        }

        public static DateTime? GetServerTime(this World world)
        {
            if (world.IsServer())
            {
                return DateTime.UtcNow;
            }
            // Returns null when there is no current link or the link has no connection.
            return world.Client.CurrentClientLink?.Connection?.ServerTime;
        }
    }
}
