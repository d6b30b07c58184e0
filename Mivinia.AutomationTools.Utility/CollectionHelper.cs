/*
 * Replaces a collection's contents with a source sequence's items, added as they are or, in
 * DeepReset, as clones cast back to the element type. Clearing happens before source is read, so
 * passing the collection itself leaves it empty.
 */
using System;
using System.Collections.Generic;

namespace Mivinia.AutomationTools.Utility
{
    public static class CollectionHelper
    {
        public static void Reset<TElement>(
            this ICollection<TElement> collection, IEnumerable<TElement> source)
        {
            collection.Clear();

            foreach (var item in source)
                collection.Add(item);
        }

        public static void DeepReset<TElement>(
            this ICollection<TElement> collection, IEnumerable<TElement> source) where TElement : ICloneable
        {
            collection.Clear();

            foreach (var item in source)
                collection.Add((TElement)item.Clone());
        }
    }
}
