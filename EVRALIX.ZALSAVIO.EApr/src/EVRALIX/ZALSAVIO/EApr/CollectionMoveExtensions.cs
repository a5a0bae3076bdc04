using System.Collections.ObjectModel;
using System.Windows.Data;

namespace EVRALIX.ZALSAVIO.EApr
{
    /// <summary>
    /// Moves the item picked in a list (the current item of the collection's default view, which
    /// a list box synchronised with its current item sets) from one collection to another.
    /// </summary>
    public static class CollectionMoveExtensions
    {
        public static bool DragMoveItemTo<T>(this ObservableCollection<T> source, ObservableCollection<T> target, bool removeFromSource)
        {
            object current = CollectionViewSource.GetDefaultView(source)?.CurrentItem;
            if (!(current is T) || !source.Contains((T)current))
                return false;

            T item = (T)current;
            if (removeFromSource)
                source.Remove(item);
            target.Add(item);
            return true;
        }
    }
}
