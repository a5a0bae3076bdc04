/*
 * Decides whether the channels currently selected in a view may be dragged.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;

namespace Garrezo.UI.SubjectConfig
{
    public class DragChannelEnableConverter : IValueConverter
    {
        /// <summary>
        /// Every channel in the collection must be reassignable, must not be an event-count channel
        /// and must not be a soft channel. Items that are not ChannelViewModel are ignored, and an
        /// empty collection yields true.
        /// </summary>
        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            if (value is ReadOnlyObservableCollection<object>)
            {
                return (value as ReadOnlyObservableCollection<object>).OfType<ChannelViewModel>()
                    .All(o => o.CanBeReassigned && o.SignalFamily != Garrezo.Objects.KnownZalsavioSignalFamily.EventCount && !o.IsSoftChannel);
            }

            return "Invalid Cast in ItemsProcessorConverter - If you see this string, you used the wrong converter!";
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return null;
        }
    }
}
