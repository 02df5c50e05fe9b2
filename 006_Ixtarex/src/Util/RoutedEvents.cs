/*
 * Extension methods let any IRoutedEventNode register, remove and raise routed events, with
 * handlers kept in the node's IRoutedEventNodeHandlers. RoutedEventNodeHandlers is such a store:
 * it maps each event object to a set of delegates and locks the map during every operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Util
{
    public static class RoutedEvents
    {
        public static void AddHandler<T>( this IRoutedEventNode node, RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler ) where T : RoutedEventArgs
        {
            // Passing true lets the node create its store on the first registration; removal
            // passes false and so never creates one.
            node.GetRoutedEventNodeHandlers( true ).AddHandler( routedEvent, handler );
        }

        public static void RemoveHandler<T>( this IRoutedEventNode node, RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler ) where T : RoutedEventArgs
        {
            var handlers = node.GetRoutedEventNodeHandlers( false );
            if ( handlers != null )
                handlers.RemoveHandler( routedEvent, handler );
        }

        public static void RaiseEvent<T>( this IRoutedEventNode node, RoutedEvent<T> routedEvent, T args ) where T : RoutedEventArgs
        {
            routedEvent.Raise( node, args );
        }
    }

    public class RoutedEventNodeHandlers : IRoutedEventNodeHandlers
    {
        /// <summary>
        /// The keys are the event objects themselves, and since RoutedEvent&lt;T&gt; does not
        /// override equality, each event instance is its own key. An event with no registrations
        /// yields an empty sequence.
        /// </summary>
        public IEnumerable<Delegate> GetHandlers( object routedEvent )
        {
            lock ( routedEvents )
            {
                Ixtarex.Collections.LinkedHashSet<Delegate> handlers;
                if ( !routedEvents.TryGetValue( routedEvent, out handlers ) )
                    return Enumerable.Empty<Delegate>();

                // Copy handlers to a list before returning to prevent concurrent modification
                return handlers.ToList();
            }
        }

        public void AddHandler( object routedEvent, Delegate handler )
        {
            lock ( routedEvents )
            {
                Ixtarex.Collections.LinkedHashSet<Delegate> handlers;
                if ( !routedEvents.TryGetValue( routedEvent, out handlers ) )
                {
                    handlers = new Ixtarex.Collections.LinkedHashSet<Delegate>();
                    routedEvents[ routedEvent ] = handlers;
                }

                handlers.Add( handler );
            }
        }

        public void RemoveHandler( object routedEvent, Delegate handler )
        {
            lock ( routedEvents )
            {
                Ixtarex.Collections.LinkedHashSet<Delegate> handlers;
                if ( routedEvents.TryGetValue( routedEvent, out handlers ) )
                {
                    handlers.Remove( handler );
                    // Empty sets are dropped, so the map only holds events that still have
                    // handlers.
                    if ( handlers.Count == 0 )
                        routedEvents.Remove( routedEvent );
                }
            }
        }

        /// <summary>
        /// Every method locks on this map itself.
        /// </summary>
        Dictionary<object, Ixtarex.Collections.LinkedHashSet<Delegate>> routedEvents = new Dictionary<object, Ixtarex.Collections.LinkedHashSet<Delegate>>();
    }
}
