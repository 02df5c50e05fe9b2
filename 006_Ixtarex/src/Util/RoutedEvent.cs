/*
 * Routes an event through a tree of IRoutedEventNode objects along their Parent links. Raise
 * stamps the source and, depending on the strategy, calls handlers on the source only, on the
 * source and then each ancestor, on the ancestors from the topmost down to the source, or on the
 * topmost ancestor only. Handlers are looked up with this event object as the key, and setting
 * Handled stops both the remaining handlers and the remaining nodes.
 */
using System;

namespace Ixtarex.Util
{
    public class RoutedEvent<T> where T : RoutedEventArgs
    {
        public RoutedEvent()
            : this( RoutingStrategy.Bubble )
        {
        }

        public RoutedEvent( RoutingStrategy routingStrategy )
        {
            findNextNode = ( args, tree ) => tree.Parent;
            strategy = routingStrategy;
        }

        internal void Raise( IRoutedEventNode node, T args )
        {
            args.Source = node;

            // A strategy outside these four raises nothing.
            if ( strategy == RoutingStrategy.Direct )
                DirectRaise( args );
            else if ( strategy == RoutingStrategy.Bubble )
                BubbleRaise( args );
            else if ( strategy == RoutingStrategy.Tunnel )
                TunnelRaise( args.Source, args );
            else if ( strategy == RoutingStrategy.Root )
                RootRaise( args );
        }

        private void RootRaise( T args )
        {
            var node = args.Source;
            for ( var parent = findNextNode( args, node ); parent != null; parent = findNextNode( args, parent ) )
                node = parent;
            HandleNode( node, args );
        }

        private void DirectRaise( T args )
        {
            HandleNode( args.Source, args );
        }

        private void BubbleRaise( T args )
        {
            var node = args.Source;

            while ( node != null )
            {
                if ( !HandleNode( node, args ) )
                    return;

                node = findNextNode( args, node );
            }
        }

        /// <summary>
        /// Recurses to the topmost ancestor first and handles each node on the way back, so for
        /// root A, child B and source C the order is A, B, C. A false result, meaning handled,
        /// skips every node below it.
        /// </summary>
        private bool TunnelRaise( IRoutedEventNode node, T args )
        {
            var parentNode = findNextNode( args, node );
            if ( parentNode != null && !TunnelRaise( parentNode, args ) )
                return false;
            else
                return HandleNode( node, args );
        }

        /// <summary>
        /// Returns false when a handler marked the args Handled, which tells the caller to stop
        /// routing. The cast relies on handlers having been registered for this event as
        /// RoutedEventHandler&lt;T&gt;.
        /// </summary>
        private bool HandleNode( IRoutedEventNode node, T args )
        {
            var handlers = node.GetRoutedEventNodeHandlers( false );
            if ( handlers != null )
            {
                foreach ( var handler in handlers.GetHandlers( this ) )
                {
                    ((RoutedEventHandler<T>) handler)( node, args );

                    if ( args.Handled )
                        return false;
                }
            }

            return true;
        }

        RoutingStrategy strategy;
        Func<T, IRoutedEventNode, IRoutedEventNode> findNextNode;
    }

    public class RoutedEventArgs : EventArgs
    {
        public RoutedEventArgs()
        {
            Source = null;
            Handled = false;
        }

        /// <summary>
        /// Returns a fresh instance on each access, so Handled and Source are never shared between
        /// raises.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static RoutedEventArgs Empty { get { return new RoutedEventArgs(); } }

        [Newtonsoft.Json.JsonIgnore]
        public IRoutedEventNode Source { get; internal set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool Handled { get; set; }
    }

    public class ItemRoutedEventArgs<T> : RoutedEventArgs
    {
        public ItemRoutedEventArgs( T item )
        {
            Item = item;
        }

        public T Item { get; private set; }
    }
}
