/*
 * Identifies where a remote request came from, either by a peer number or by a channel. Session
 * and FedId are read through the channel's connection.
 */
using Ixtarex.OnlinePlatform;
using System;

namespace Ixtarex.Engine
{
    public class RemoteSource
    {
        /// <summary>
        /// Stays -1 when the instance is built from a channel.
        /// </summary>
        public System.Int32 Peer { get; private set; } = -1;
        public IChannel Channel { get; private set; }
        internal RemoteSource(Int32 peer)
        {
            Peer = peer;
        }
        internal RemoteSource(IChannel source)
        {
            Channel = source;
        }
        /// <summary>
        /// Channel is set only by the channel constructor, so Session and FedId need an instance
        /// built that way.
        /// </summary>
        public Ixtarex.OnlinePlatform.Session Session
        {
            get
            {
                return Channel.Connection.Session;
            }
        }
        public Ixtarex.OnlinePlatform.Credential FedId
        {
            get
            {
                return Channel.Connection.FedId;
            }
        }
    }
}
