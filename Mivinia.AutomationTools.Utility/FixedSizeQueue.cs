/*
 * A first-in, first-out queue that holds at most a set number of items, where adding past the
 * limit drops the oldest items first. Every mutating member locks the wrapped Queue<T>. Every
 * addition goes through EnsureSpace, which asks DequeueInternal to remove the surplus from the
 * front before the new items are appended. Shrinking MaximumSize trims the queue the same way.
 * Recycle moves the oldest item of a full queue to the back after passing it to a caller-supplied
 * reset.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Mivinia.AutomationTools.Utility
{
    public class FixedSizeQueue<T> : IEnumerable<T>
    {
        /// <summary>
        /// The inner queue is also the lock object for every synchronized member.
        /// </summary>
        Queue<T> queue;
        int maximumSize;

        public FixedSizeQueue(int size)
        {
            Requires.NotNegative(size, nameof(size));

            this.maximumSize = size;
            this.queue = new Queue<T>(size);
        }

        public int Count { get => this.queue.Count; }

        public virtual int MaximumSize
        {
            get
            {
                lock (this.queue)
                {
                    return this.maximumSize;
                }
            }
            set
            {
                Requires.NotNegative(value, nameof(value));

                lock (this.queue)
                {
                    if (maximumSize != value)
                    {
                        var delta = maximumSize - value;

                        maximumSize = value;
                        if (delta > 0)
                        {
                            // EnsureSpace(0) removes the oldest items beyond the new limit: with 5
                            // items held and the limit set to 2, the 3 oldest are dropped. Raising
                            // the limit removes nothing.
                            EnsureSpace(0);
                            this.queue.TrimExcess();
                        }
                    }
                }
            }
        }

        public virtual void Enqueue(T item)
        {
            lock (this.queue)
            {
                // With a limit of 3 and 3 items held, EnsureSpace(1) drops the oldest item, so the
                // new item becomes the third.
                this.EnsureSpace(1);
                this.queue.Enqueue(item);
            }
        }

        public virtual void Enqueue(IEnumerable<T> items)
        {
            lock (this.queue)
            {
                // items is enumerated twice, once by Count and once by the loop, so it must yield
                // the same elements both times. Past the limit, only the last items are kept: with
                // limit 3 and items a to e, a and b are skipped, EnsureSpace(3) empties the queue,
                // and then c, d and e go in.
                var itemsCount = items.Count();
                if (itemsCount > this.maximumSize)
                {
                    items = items.Skip(itemsCount - this.maximumSize);
                    itemsCount = this.maximumSize;
                }

                this.EnsureSpace(itemsCount);

                foreach (var item in items)
                {
                    this.queue.Enqueue(item);
                }
            }
        }

        public virtual void Enqueue(params T[] items)
        {
            lock (this.queue)
            {
                // Monitor locks are reentrant, so the IEnumerable overload can take the same lock
                // again.
                this.Enqueue((IEnumerable<T>)items);
            }
        }

        public virtual bool Recycle(Action<T> reinitialization)
        {
            lock (this.queue)
            {
                // Only a full queue recycles; otherwise false is returned and nothing changes. If
                // reinitialization throws, the item has already been dequeued and is not put back.
                if ((this.queue.Count - this.maximumSize) == 0)
                {
                    var item = this.queue.Dequeue();
                    reinitialization(item);
                    this.queue.Enqueue(item);
                    return true;
                }

                return false;
            }
        }

        public virtual T Dequeue()
        {
            lock (this.queue)
            {
                return this.queue.Dequeue();
            }
        }

        public virtual void Dequeue(int count)
        {
            lock (this.queue)
            {
                this.DequeueInternal(count);
            }
        }

        public virtual void Clear()
        {
            lock (this.queue)
            {
                this.queue.Clear();
            }
        }

        private void DequeueInternal(int count)
        {
            // A count of zero or less removes nothing. A count at or above the number of items held
            // clears the queue instead of dequeuing one item at a time.
            if (count < this.queue.Count)
            {
                for (int i = 0; i < count; i++)
                {
                    this.queue.Dequeue();
                }
            }
            else
                this.queue.Clear();
        }

        private void EnsureSpace(int count)
        {
            // deltaCount is how many items would exceed the limit; zero or a negative value
            // removes nothing.
            var deltaCount = this.queue.Count + count - this.maximumSize;
            this.DequeueInternal(deltaCount);
        }

        /// <summary>
        /// Enumeration runs from the oldest item to the newest.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return this.queue.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.queue.GetEnumerator();
        }
    }
}
