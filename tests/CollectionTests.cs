/*
 * Tests collection types and sequence helpers. It covers a fixed-size queue that drops its oldest
 * items, and observable lists that fold a batch of changes into one notification and are seen
 * through read-only wrappers. It also covers collections that pass changes made on another thread
 * to the context they were created in, linear interpolation over an unsorted point table, and
 * helpers for min, max, mean, standard deviation and deep copies. The thread test relies on
 * RecordingContext being current only while the collections are built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class CollectionTests
    {
        /// <summary>
        /// Counts Send calls and runs the callback at once on the calling thread, so marshalled
        /// notifications stay synchronous and can be counted.
        /// </summary>
        private class RecordingContext : SynchronizationContext
        {
            public int Sends;

            public override void Send(SendOrPostCallback callback, object state)
            {
                // Interlocked is used because Send may be called from pool threads.
                Interlocked.Increment(ref Sends);
                callback(state);
            }
        }

        [Fact]
        public void QueueKeepsTheNewestItems()
        {
            var queue = new FixedSizeQueue<int>(5);
            // Seven items go into five slots, so 1 and 2 are dropped.
            queue.Enqueue(1, 2, 3, 4, 5, 6, 7);
            Assert.Equal(new[] { 3, 4, 5, 6, 7 }, queue);

            queue.Enqueue(8);
            Assert.Equal(new[] { 4, 5, 6, 7, 8 }, queue);
            // Recycle passes the oldest item to the callback and moves it to the back, so 4 goes
            // from first to last.
            Assert.True(queue.Recycle(item => { }));
            Assert.Equal(new[] { 5, 6, 7, 8, 4 }, queue);

            // Shrinking keeps the newest items at the back, here 8 and 4.
            queue.MaximumSize = 2;
            Assert.Equal(new[] { 8, 4 }, queue);

            queue.MaximumSize = 5;
            // Dequeuing three from two items empties the queue without throwing.
            queue.Dequeue(3);
            Assert.Empty(queue);
            Assert.Throws<ArgumentOutOfRangeException>(() => queue.MaximumSize = -1);
        }

        [Fact]
        public void ListsNotifyOncePerBatch()
        {
            var list = new ObservableList<int> { 1, 2, 3 };
            var events = new List<NotifyCollectionChangedEventArgs>();
            var wrapper = new ObservableReadOnlyList<int>(list);
            object sender = null;
            // The wrapper re-raises the list's events with itself as sender.
            wrapper.CollectionChanged += (s, e) => { sender = s; events.Add(e); };

            int next = 4;
            // The Select is lazy, so AddRange pulls 4 and 5 as it enumerates. One Add event covers
            // both, starting at index 3, after 1, 2 and 3.
            list.AddRange(Enumerable.Range(0, 2).Select(i => next++));
            Assert.Single(events);
            Assert.Equal(NotifyCollectionChangedAction.Add, events[0].Action);
            Assert.Equal(3, events[0].NewStartingIndex);
            Assert.Equal(new[] { 4, 5 }, events[0].NewItems.Cast<int>());
            Assert.Same(wrapper, sender);
            Assert.Equal(5, wrapper.Count);

            events.Clear();
            // Changes made while the BeginChange scope is open are reported once, as Reset, when
            // the scope is disposed. Add 6 then RemoveAt 0 leaves 2 to 6.
            using (list.BeginChange())
            {
                list.Add(6);
                list.RemoveAt(0);
            }
            Assert.Single(events);
            Assert.Equal(NotifyCollectionChangedAction.Reset, events[0].Action);
            Assert.Equal(new[] { 2, 3, 4, 5, 6 }, wrapper);

            // Built from a plain sequence, the list holds its own copy, so its count stays 5 after
            // the source grows.
            var copy = new ReadOnlyList<int>(list.AsEnumerable());
            list.Add(7);
            Assert.Equal(5, copy.Count);

            // The source list does not keep a dropped wrapper alive.
            var dropped = Task.Run(() => new WeakReference(new ObservableReadOnlyList<int>(list))).Result;
            // The wrapper was created inside another delegate, so nothing in this frame refers to
            // it; after a full collection, only the list's subscription could have kept it alive.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(dropped.IsAlive);
        }

        [Fact]
        public async Task ChangesFromAnotherThreadReachTheOwnerContextAsReset()
        {
            var context = new RecordingContext();
            var previous = SynchronizationContext.Current;
            // The collections are created while RecordingContext is current, and the previous
            // context is restored in finally so that other tests are not affected.
            SynchronizationContext.SetSynchronizationContext(context);
            SynchronizedObservableCollection<int> collection;
            ObservableCollectionSynchronizationWrapper<ObservableCollection<int>, int> wrapper;
            var source = new ObservableCollection<int>();
            try
            {
                collection = new SynchronizedObservableCollection<int>();
                wrapper = new ObservableCollectionSynchronizationWrapper<ObservableCollection<int>, int>(source);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            var actions = new List<NotifyCollectionChangedAction>();
            collection.CollectionChanged += (s, e) => actions.Add(e.Action);
            wrapper.CollectionChanged += (s, e) => actions.Add(e.Action);

            // Both changes happen on a pool thread. The test expects each to arrive as Reset
            // rather than Add, sent through the captured context at least once each.
            await Task.Run(() =>
            {
                collection.Add(1);
                source.Add(2);
            });

            Assert.Equal(new[] { NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset }, actions.ToArray());
            Assert.True(context.Sends >= 2);
            // Enumerating the wrapper yields the source's content.
            Assert.Equal(new[] { 2 }, wrapper);
        }

        [Fact]
        public void InterpolationFollowsTheTable()
        {
            // The points are out of x order: (2,0), (0,0), (1,1). 0.5 lies between (0,0) and
            // (1,1), giving 0.5, and 1.5 lies between (1,1) and (2,0), also giving 0.5.
            var table = new IPoint2D<double>[] { new Point2D<double>(2, 0), new Point2D<double>(0, 0), new Point2D<double>(1, 1) };

            Assert.Equal(0.5, table.LinearInterpolate(0.5), 9);
            Assert.Equal(0.5, table.LinearInterpolate(1.5), 9);
            // Outside the table the end segments are extended. From x = 2 with slope −1, x = 3
            // gives −1; from x = 0 with slope 1, x = −1 gives −1. A single point has no segment
            // and throws Exception.
            Assert.Equal(-1, table.LinearInterpolate(3), 9);
            Assert.Equal(-1, table.LinearInterpolate(-1), 9);
            Assert.Throws<Exception>(() => table.Take(1).LinearInterpolate(3));
        }

        [Fact]
        public void SequenceHelpersComputeFromTheItems()
        {
            new[] { 1.0, 5.0, 3.0 }.MinMaxAverage(out var min, out var max, out var average);
            Assert.Equal((1.0, 5.0, 3.0), (min, max, average));
            Assert.Throws<InvalidOperationException>(() => new double[0].MinMaxAverage(out min, out max, out average));

            // The mean is 3 and the deviations are ±1, so 1 is the population deviation; the
            // sample form would give √2.
            Assert.Equal(1, new[] { 2.0, 4.0 }.StdDev(), 9);
            Assert.Equal(new Vector(2, 3), new[] { new Vector(1, 2), new Vector(3, 4) }.Average());
            // bb and cc tie on length 2, and the first one is returned.
            Assert.Equal("bb", new[] { "a", "bb", "cc" }.MaxBy(s => s.Length));
            Assert.Equal("a", new[] { "bb", "a" }.MinBy(s => s.Length));
            Assert.False(new int[0].HasElements());

            var points = new List<Vector3D> { new Vector3D(1, 2, 3) };
            var copies = new List<Vector3D> { new Vector3D(0, 0, 0), new Vector3D(0, 0, 0) };
            // DeepReset trims the target to the source's count and fills it with copies rather
            // than the same objects.
            copies.DeepReset(points);
            Assert.Single(copies);
            Assert.NotSame(points[0], copies[0]);
            Assert.Equal(3, copies[0].Z);
        }
    }
}
