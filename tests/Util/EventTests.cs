/*
 * Tests the event utilities: routed events over a three-node chain, value changes that can be
 * cancelled or adjusted, and volatile references that follow replacements. Route builds root, mid
 * and leaf nodes and gives each one a handler that records its node's name. The handler marks the
 * event handled at an optional chosen node. Route then raises the event from leaf and returns the
 * order in which the nodes were visited.
 */
using System.Collections.Generic;
using Ixtarex.Util;
using Xunit;

namespace Ixtarex.Tests.Util
{
    public class EventTests
    {
        class Node : IRoutedEventNode
        {
            RoutedEventNodeHandlers handlers;
            public Node(string name, Node parent) { Name = name; parent_ = parent; }
            public string Name;
            readonly Node parent_;
            public IRoutedEventNode Parent { get { return parent_; } }
            /// <summary>
            /// Creates the handler store only when create is true, so asking with false on a node
            /// that has no handlers returns null.
            /// </summary>
            public IRoutedEventNodeHandlers GetRoutedEventNodeHandlers(bool create)
            {
                if (handlers == null && create) handlers = new RoutedEventNodeHandlers();
                return handlers;
            }
        }

        class Replaceable : IVolatileObject
        {
            public event ValueChangedEventHandler<object> ReferenceChanged;
            public void OnReferenceChanged(object newReference) { ReferenceChanged?.Invoke(this, new ValueChangedEventArgs<object>(this, newReference)); }
        }

        static List<string> Route(RoutingStrategy strategy, string handledAt = null)
        {
            var seen = new List<string>();
            var root = new Node("root", null);
            var mid = new Node("mid", root);
            var leaf = new Node("leaf", mid);
            var routed = new RoutedEvent<RoutedEventArgs>(strategy);
            foreach (var node in new[] { root, mid, leaf })
                node.AddHandler(routed, (sender, e) => { seen.Add(((Node)sender).Name); e.Handled = ((Node)sender).Name == handledAt; });
            leaf.RaiseEvent(routed, new RoutedEventArgs());
            return seen;
        }

        [Fact]
        public void RoutedEventsBubbleTunnelAndGoDirect()
        {
            Assert.Equal(new[] { "leaf", "mid", "root" }, Route(RoutingStrategy.Bubble));
            Assert.Equal(new[] { "root", "mid", "leaf" }, Route(RoutingStrategy.Tunnel));
            Assert.Equal(new[] { "leaf" }, Route(RoutingStrategy.Direct));
            // A bubbling event handled at mid never reaches root, giving leaf then mid. A
            // tunnelling event handled at root stops at root.
            Assert.Equal(new[] { "leaf", "mid" }, Route(RoutingStrategy.Bubble, "mid"));
            Assert.Equal(new[] { "root" }, Route(RoutingStrategy.Tunnel, "root"));
        }

        [Fact]
        public void ValueChangingCanCancelOrAdjust()
        {
            int value = 1, changedTo = 0;
            // The changing handler cancels, so value stays 1. In the second call the changing
            // handler adjusts 5 to 5*2 = 10, and both value and changedTo become 10, which shows
            // the changed handler sees the adjusted value as NewValue.
            ValueChanging.ChangeValue(ref value, 2, this, (s, e) => e.Cancel = true, (s, e) => changedTo = e.NewValue);
            Assert.Equal(1, value);
            ValueChanging.ChangeValue(ref value, 5, this, (s, e) => e.AdjustedValue = e.NewValue * 2, (s, e) => changedTo = e.NewValue);
            Assert.Equal(10, value);
            Assert.Equal(10, changedTo);
        }

        [Fact]
        public void VolatileReferenceFollowsEachReplacement()
        {
            var first = new Replaceable();
            var second = new Replaceable();
            var third = new Replaceable();
            var reference = VolatileReference.Create(first);
            // The reference was created on first and must follow two replacements in a row to end
            // at third.
            VolatileReference.ChangeReference(first, second);
            VolatileReference.ChangeReference(second, third);
            Assert.Same(third, reference.Reference);
        }
    }
}
