/*
 * Shows the element for true and collapses it, freeing its layout space, otherwise.
 */
using System.Windows;

namespace Garrezo.AdvancedSearch.Infrastructure
{
    public sealed class BooleanToVisibiltyConverter : BooleanConverter<Visibility>
    {
        public BooleanToVisibiltyConverter()
            : base(Visibility.Visible, Visibility.Collapsed)
        { }
    }
}
