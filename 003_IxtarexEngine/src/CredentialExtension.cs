/*
 * Turns a possibly self-referring credential into a concrete fed id. The async path first prepares
 * client state: it awaits the client session for server slaves and swaps in the anonymous
 * credential otherwise. It then defers to the synchronous resolver, which takes self credentials
 * from the client session and named credentials from the server's connection list.
 */
using Ixtarex.OnlinePlatform;
using System;
using System.Threading.Tasks;
using System.Threading;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    public static class CredentialExtension
    {
        public static async Task<Credential> ResolveFedIdAsync(this Credential unresolvedFedId, World world, CancellationToken ct) {
            if (unresolvedFedId.IsMe && world.Synchronization.IsClient) {
                if (world.Synchronization.IsServerSlave) {
                    var session = await world.Authentication.GetClientSessionAsync(ct);
                } else {
                    unresolvedFedId = world.Authentication.AnonymousCredential;
                }
            }
            return unresolvedFedId.ResolveFedId(world);
        }

        public static Credential ResolveFedId(this Credential unresolvedFedId, World world) {
            // Invalid credentials throw before any lookup.
            if (!unresolvedFedId.IsValid) {
                throw new ArgumentException($"fedId {unresolvedFedId} is not a valid credential");
            }
            Credential resolved = unresolvedFedId;
            // A self credential resolves to the session's fed id, or to the anonymous credential
            // when offline without a session, and is otherwise returned unchanged; servers cannot
            // resolve one.
            if (unresolvedFedId.IsMe) {
                if (world.Synchronization.IsClient) {
                    var authentication = world.Authentication;
                    var session = world.Authentication.Session;
                    if (session != null) {
                        resolved = session.FedId;
                    } else if (world.Client.CurrentClientMode == ClientComponent.ClientMode.Offline) {
                        resolved = authentication.AnonymousCredential;
                    }
                } else {
                    throw new InvalidOperationException("Fed id must be specified server side.");
                }
            } else if (resolved.CredentialType != CredentialType.anonymous) {
                // Without a matching connection the credential is returned as given.
                var connection = world.Server.Connections.ByCredential(resolved);
                if (connection != null) {
                    // Credentials have their USERID set to zero after request.
                    // Make sure the resolved fedId has USERID set.
                    resolved = connection.FedId;
                }
            } else {
                resolved = unresolvedFedId;
            }
            return resolved;
        }        
    }
}
