/*
 * Removes from an ObservableCollection every item matching a predicate and returns how many were
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Garrezo.UI.SamplingControl
{
    public static class ExtensionMethods
    {
        public static int Remove<T>(this ObservableCollection<T> coll, Func<T, bool> condition)
       {
           // Matches are copied to a list first, so removal never modifies the collection being
           // enumerated.
           var itemsToRemove = coll.Where(condition).ToList();

           foreach (var item in itemsToRemove)
           {
               coll.Remove(item);
           }

           return itemsToRemove.Count;
       }
    }
}
