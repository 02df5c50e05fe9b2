/*
 * Routed-event contracts: each node exposes its parent and a handler store, fetched with a create
 * flag, where handlers are added, removed and listed per event key.
 */
using System;
using System.Collections.Generic;

namespace Ixtarex.Util
{
    public interface IRoutedEventNode
    {
        IRoutedEventNode Parent { get; }
        IRoutedEventNodeHandlers GetRoutedEventNodeHandlers(bool create);
    }

    public interface IRoutedEventNodeHandlers
    {
        IEnumerable<Delegate> GetHandlers(object routedEvent);
        void AddHandler(object routedEvent, Delegate handler);
        void RemoveHandler(object routedEvent, Delegate handler);
    }
}
