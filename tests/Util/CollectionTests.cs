/*
 * Unit tests for the library's collection types and small utility helpers. Each fact builds its
 * own instances, changes them, and compares the resulting order or return values with fixed
 * expectations, so no state is shared between facts. A nested recorder observer and a minimal
 * observable collection subclass work together to check the order in which before and after
 * notifications fire around an add and a remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Collections;
using Ixtarex.Util;
using Xunit;

namespace Ixtarex.Tests.Util
{
    public class CollectionTests
    {
        /// <summary>
        /// Logs every observer callback as a string in call order. Before-callbacks record only the
        /// item and after-callbacks also record the index, so the expected list tells the two kinds
        /// apart.
        /// </summary>
        class Recorder : ICollectionObserver<string>
        {
            public readonly List<string> Calls = new List<string>();
            public void OnItemAdded(ObservableCollection<string> sender, string item, int index) { Calls.Add("added " + item + " " + index); }
            public void OnItemRemoved(ObservableCollection<string> sender, string item, int index) { Calls.Add("removed " + item + " " + index); }
            public void OnBeforeItemAdded(ObservableCollection<string> sender, string item, int index) { Calls.Add("adding " + item); }
            public void OnBeforeItemRemoved(ObservableCollection<string> sender, string item, int index) { Calls.Add("removing " + item); }
        }

        /// <summary>
        /// Raises the before notification, changes its private list, then raises the after
        /// notification, so each change is bracketed by a pair of calls.
        /// </summary>
        class Names : ObservableCollection<string>
        {
            readonly List<string> items = new List<string>();
            public Names(ICollectionObserver<string> observer) : base(observer) { }
            /// <summary>
            /// The before-call passes items.Count as the index the item will take. After the add,
            /// Count - 1 is that same index, for example 0 for the first item.
            /// </summary>
            public void Add(string item) { OnBeforeItemAdded(item, items.Count); items.Add(item); OnItemAdded(item, items.Count - 1); }
            /// <summary>
            /// The index is looked up before notifying, so both notifications report the position
            /// the item held.
            /// </summary>
            public void Remove(string item) { var i = items.IndexOf(item); OnBeforeItemRemoved(item, i); items.RemoveAt(i); OnItemRemoved(item, i); }
        }

        [Fact]
        public void OrderedSetKeepsSortedOrderFromItsFirstItems()
        {
            // Tracing the expected result: the duplicate 1 collapses, giving {1,3,5}. Adding 4
            // gives {1,3,4,5}, adding 0 gives {0,1,3,4,5}, and removing 3 gives {0,1,4,5}.
            var set = new OrderedSet<int>(new[] { 5, 1, 3, 1 }, Comparer<int>.Default);
            set.Add(4);
            set.Add(0);
            set.Remove(3);
            Assert.Equal(new[] { 0, 1, 4, 5 }, set.ToArray());
            Assert.Equal(new[] { 5, 4, 1, 0 }, set.Reverse().ToArray());

            // With a case-insensitive comparer, "A" counts as equal to "a", so only the first
            // spelling is kept.
            var names = new OrderedSet<string>(StringComparer.OrdinalIgnoreCase);
            names.Add("a");
            names.Add("A");
            Assert.Equal(new[] { "a" }, names.ToArray());
        }

        [Fact]
        public void SetsKeepTheirRules()
        {
            // The initializer calls Add once per element, and the repeated "b" keeps its first
            // position. Insertion order is therefore b, a, c, and removing a leaves b, c.
            var linked = new LinkedHashSet<string> { "b", "a", "b", "c" };
            linked.Remove("a");
            Assert.Equal(new[] { "b", "c" }, linked.ToArray());

            var concurrent = new ConcurrentHashSet<int>(new[] { 1, 2, 2 });
            Assert.True(concurrent.Contains(2));
            // TryAdd of an existing item reports false, and TryRemove of a present item reports
            // true.
            Assert.False(concurrent.TryAdd(1));
            Assert.True(concurrent.TryRemove(1));

            // Through the non-generic interface, AddItem returns true only for a new item, and
            // RemoveItem returns true when it removed something.
            ISet untyped = new Ixtarex.Collections.HashSet<int>();
            Assert.True(untyped.AddItem(3));
            Assert.False(untyped.AddItem(3));
            Assert.True(untyped.RemoveItem(3));

            var observed = new ObservableHashSet<int>();
            var events = new List<string>();
            observed.ItemAdded += (s, e) => events.Add("+" + e.Item);
            observed.ItemRemoved += (s, e) => events.Add("-" + e.Item);
            observed.Add(1);
            // Replacing the contents is expected to raise the removal of the old item before the
            // addition of the new one.
            observed.ReplaceWith(new[] { 2 });
            Assert.Equal(new[] { "+1", "-1", "+2" }, events);
        }

        [Fact]
        public void ObserverHearsEachChangeInOrder()
        {
            var recorder = new Recorder();
            var names = new Names(recorder);
            names.Add("a");
            names.Remove("a");
            Assert.Equal(new[] { "adding a", "added a 0", "removing a", "removed a 0" }, recorder.Calls);
        }

        [Fact]
        public void TrackingComparerRemembersTheNearestLowerItem()
        {
            var comparer = new TrackingComparer<int>();
            var sorted = new List<int> { 1, 4, 9 };
            // In the list {1,4,9}, the binary search for 6 probes 4 and then 9. The comparer is
            // expected to remember 4, the closest probed value below the tracked item.
            comparer.SetTrackedItem(6);
            sorted.BinarySearch(6, comparer);
            Assert.True(comparer.HasLower);
            Assert.Equal(4, comparer.LastLower);
        }

        [Fact]
        public void SmallHelpersKeepTheirRules()
        {
            var values = new NameValueCollection();
            values.Add("k", "1");
            values.Add("k", "2");
            // The key alone returns the first value, a key with an index returns the value at that
            // position, and an index past the end returns null.
            Assert.Equal("1", values["k"]);
            Assert.Equal("2", values["k", 1]);
            Assert.Null(values["k", 2]);

            // Digit runs compare by numeric value, so "a2" sorts before "a10", unlike an ordinal
            // comparison.
            Assert.Equal(new[] { "a2", "a10", "b1" }, new[] { "a10", "b1", "a2" }.OrderBy(x => x, new NaturalComparer()).ToArray());

            // "x" is requested twice but returned once, yet the list is empty after "y" returns. A
            // repeated request from one requester therefore needs only one return.
            var requesters = new RequesterList<string>();
            requesters.Request("x");
            requesters.Request("x");
            requesters.Request("y");
            requesters.Return("x");
            Assert.True(requesters.HasRequesters);
            requesters.Return("y");
            Assert.True(requesters.IsEmpty);

            // Ids start at 1 in the order objects are first seen, and an object seen again gets
            // its earlier id.
            var ids = new IdGenerator();
            object a = new object(), b = new object();
            Assert.Equal(1, ids.GetId(a));
            Assert.Equal(2, ids.GetId(b));
            Assert.Equal(1, ids.GetId(a));
        }
    }
}
